using Matrix;
using Matrix.Net;
using Matrix.Xmpp.Client;
using System;
using System.Net;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	internal sealed class WildcatXmppClient : XmppClient
	{
		private bool _disposed;

		private string _userAgent;

		public WildcatXmppClient()
		{
			Resource = null;
			Transport = Transport.Bosh;
			//-remove this line to disable ping support, that is responding to ping requests
			AutoReplyToPing = true;
			AutoRoster = false;
			// Roster and presence aren't sent automatically; presence goes out through the
			// presence manager after a map subscription.
			AutoPresence = false;
			//To avoid binding switching between connections, change this property. This means client will send heartbeat message to server every number of seconds.
			KeepAliveInterval = 30;
		}

		/// <summary>
		/// Adds the event handlers, which are removed only on dispose, so call this once per
		/// client.
		/// </summary>
		public void Initialize(string userName, string password, string domain, string boshUrl, string userAgent)
		{
			_userAgent = userAgent;

			// "@" is escaped as "%40" so an e-mail style name stays one user part, e.g. "a@b"
			// becomes "a%40b".
			Username = userName.Replace("@", "%40");
			Password = password;
			XmppDomain = domain;
			Uri = new Uri(boshUrl);

			AddEventHandlers();
		}

		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					RemoveEventHandlers();
				}
				_disposed = true;
			}
			base.Dispose(disposing);
		}

		private void AddEventHandlers()
		{
			OnCreateWebRequest += OnCreateWebRequestHandler;
			OnSendXml += OnSendXmlHandler;
			OnReceiveXml += OnReceiveXmlHandler;
		}

		private void RemoveEventHandlers()
		{
			OnCreateWebRequest -= OnCreateWebRequestHandler;
			OnSendXml -= OnSendXmlHandler;
			OnReceiveXml -= OnReceiveXmlHandler;
		}

		private void OnCreateWebRequestHandler(object sender, WebRequestEventArgs args)
		{
			HttpWebRequest httpWebRequest = args.WebRequest as HttpWebRequest;
			if (httpWebRequest != null)
			{
				//due to server IIS restrictions, we need to change user agent header value
				httpWebRequest.UserAgent = _userAgent;
			}
		}

		private static void OnSendXmlHandler(object sender, TextEventArgs e)
		{
		}

		private static void OnReceiveXmlHandler(object sender, TextEventArgs e)
		{
		}
	}
}
