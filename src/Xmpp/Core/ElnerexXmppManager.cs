/*
 * Drives one XMPP connection attempt over the client built by the base class and turns the
 * client's events into either a bound session or a single typed failure report. Connect starts a
 * 60-second WinForms timer, then initializes and opens the client. The handlers attached in
 * Initialize (bind, bind error, auth error, error, close) and the timer's tick all stop the timer.
 * Failures call Terminate and then report through OnFailedToConnect. A successful bind passes the
 * jid to the base OnConnected, which starts domain discovery. Initialize must run before Connect,
 * because the handlers are attached to the client that base.Initialize creates.
 */
using Elnerex.Wildcat.AceClient;
using Elnerex.Wildcat.AceClient.Xmpp.Services;
using Matrix;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Sasl;
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	internal sealed class ElnerexXmppManager : ElnerexXmppManagerBase
	{
		private bool _disposed;
		private Timer _connectTimeoutTimer;

		private const int CONNECTION_TIMEOUT_DEFAULT = 60000;

		/// <summary>
		/// Dispose(false) only marks the object disposed; the timer and the client event handlers
		/// are left alone when finalizing.
		/// </summary>
		~ElnerexXmppManager()
		{
			Dispose(false);
		}

		/// <summary>
		/// The timer and handlers are released only when disposing is true; base.Dispose runs on
		/// every call and keeps its own guard against running twice.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					DisposeConnectionTimer();
					RemoveXmppClientEventHandlers();
				}
				_disposed = true;
			}
			base.Dispose(disposing);
		}

		public override void Initialize()
		{
			base.Initialize();
			AddXmppClientEventHandlers();
			// Starting with Connected false makes a later error or timeout count as a failed
			// connect rather than as the loss of an established session.
			Connected = false;
		}

		public override void Terminate()
		{
			RemoveXmppClientEventHandlers();
			base.Terminate();
		}

		/// <summary>
		/// The true result only means Open was called without throwing. The real outcome arrives
		/// later through OnBind or one of the failure handlers.
		/// </summary>
		public bool Connect(string userName, string password, string domain, string boshUrl, string userAgent)
		{
			try
			{
				LogWriter.LogDebugInfo("Initializing xmpp client, opening XmppConnection", _logWriterDescription, AceClientLogCategory.Xmpp);
				// The timer starts before Open, so a server that never answers still ends in
				// OnConnectTimeout after 60000 ms.
				StartConnectionTimer();
				XmppClient.Initialize(userName, password, domain, boshUrl, userAgent);
				XmppClient.Open();
				return XmppClient != null;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.Message);
				LogWriter.LogError(ex.Message, _logWriterDescription, AceClientLogCategory.Xmpp);
				// The timer is stopped before the failure is reported, so a later tick cannot
				// report a second failure for the same attempt.
				DisposeConnectionTimer();
				Terminate();
				OnFailedToConnect(ApplicationExceptionType.XmppPubSubServiceUnavailable);
				return false;
			}
		}

		private void OnBindError(object sender, IqEventArgs e)
		{
			LogWriter.LogError("Xmpp Failed To Bind", _logWriterDescription, AceClientLogCategory.Xmpp);
			DisposeConnectionTimer();
			Terminate();
			OnFailedToConnect(ApplicationExceptionType.XmppError);
		}

		private void OnBind(object sender, JidEventArgs e)
		{
			LogWriter.LogDebugInfo("Xmpp bound successfully", _logWriterDescription, AceClientLogCategory.Xmpp);
			// Stopping the timer here keeps a tick from failing a session that has already bound.
			// The host hears OnConnected(true) only after discovery succeeds in the base class.
			DisposeConnectionTimer();

			OnConnected(e.Jid);
		}

		private void OnAuthError(object sender, SaslEventArgs e)
		{
			LogWriter.LogError("Authorization error", _logWriterDescription, AceClientLogCategory.Xmpp);
			DisposeConnectionTimer();
			Terminate();
			OnFailedToConnect(ApplicationExceptionType.XmppAuthorizationFailed);
		}

		private void OnClose(object sender, Matrix.EventArgs args)
		{
			LogWriter.LogDebugInfo("Called XMPP:OnClose", _logWriterDescription, AceClientLogCategory.Xmpp);
			// Once Terminate has dropped the client, a close event is only logged.
			if (XmppClient != null)
			{
				Terminate();
			}
		}

		private void OnError(object sender, ExceptionEventArgs args)
		{
			//Note: On slow connections, or when sending large datagrams after reconnecting and switching out 
			//Client and AceDialog services forces the host to dispose of XmppClient before OnError event is handled causing a
			//NullReferenceException. By surounding everything with a try/finally and checking for null XmppClient before performing
			//each operation we can contain this issue.
			if (XmppClient == null)
			{
				LogWriter.LogDebugInfo("ElnerexXmppManager.OnError() was called after XmppClient was set to null", AceClientLogCategory.Xmpp);
				return;
			}

			try
			{
				string context = "Xmpp error: " + args.Exception.Message;
				if (args.Exception.InnerException != null)
				{
					context += ";Inner Exception: " + args.Exception.InnerException.Message;
				}
				LogWriter.LogError(context, AceClientLogCategory.Xmpp);
				Trace.WriteLine(context);

				// Connected is read before Terminate, which clears it. If it was true, Terminate
				// itself tells the host about the disconnect. If it was false, the connect attempt
				// failed and is reported once here.
				bool connected = Connected;
				Terminate();

				if (!connected)
				{
					OnFailedToConnect(ApplicationExceptionType.XmppError);
				}
			}
			catch (Exception ex)
			{
				LogWriter.LogInternalError("ElnerexXmppManager.OnError() exception: " + ex.Message, AceClientLogCategory.Xmpp);
				return;
			}
			finally
			{
				// The finally block stops the timer on every path, including the catch that
				// returns early.
				DisposeConnectionTimer();
			}
		}

		private void OnConnectTimeout(object sender, System.EventArgs args)
		{
			LogWriter.LogError("Connection timeout", _logWriterDescription, AceClientLogCategory.Xmpp);
			// The timer is disposed before anything else, so the timeout fires at most once per
			// attempt.
			DisposeConnectionTimer();
			// If the bind already succeeded, the tick is ignored and the session is kept.
			if (XmppClient != null && Connected)
			{
				return;
			}

			if (XmppClient != null)
			{
				Terminate();
			}
			OnFailedToConnect(ApplicationExceptionType.XmppConnectionTimeout);
		}

		/// <summary>
		/// 60000 ms gives the server 60 seconds to bind or fail before OnConnectTimeout runs on the
		/// UI thread.
		/// </summary>
		private void StartConnectionTimer()
		{
			_connectTimeoutTimer = new Timer();
			_connectTimeoutTimer.Interval = CONNECTION_TIMEOUT_DEFAULT;
			_connectTimeoutTimer.Tick += OnConnectTimeout;
			_connectTimeoutTimer.Start();
		}

		/// <summary>
		/// The field is set to null, so a second call finds nothing to release and does nothing.
		/// </summary>
		private void DisposeConnectionTimer()
		{
			if (_connectTimeoutTimer != null)
			{
				_connectTimeoutTimer.Stop();
				_connectTimeoutTimer.Tick -= OnConnectTimeout;
				_connectTimeoutTimer.Dispose();
				_connectTimeoutTimer = null;
			}
		}

		/// <summary>
		/// These subscriptions target the client made by base.Initialize and must be added after it
		/// exists.
		/// </summary>
		private void AddXmppClientEventHandlers()
		{
			XmppClient.OnError += OnError;
			XmppClient.OnClose += OnClose;
			XmppClient.OnAuthError += OnAuthError;
			XmppClient.OnBind += OnBind;
			XmppClient.OnBindError += OnBindError;
		}

		private void RemoveXmppClientEventHandlers()
		{
			// Terminate has already dropped the client, e.g. after a failed connect or a close.
			if (XmppClient == null)
			{
				return;
			}
			XmppClient.OnError -= OnError;
			XmppClient.OnClose -= OnClose;
			XmppClient.OnAuthError -= OnAuthError;
			XmppClient.OnBind -= OnBind;
			XmppClient.OnBindError -= OnBindError;
		}
	}
}
