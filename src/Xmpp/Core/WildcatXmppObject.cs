using System;
using Matrix;
using Elnerex.Wildcat.AceClient.Xmpp.Services;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	/// <summary>
	/// WildcatXmppObject provides access to the various Xmpp services.
	/// </summary>
	internal abstract class WildcatXmppObject : IDisposable
	{
		/// <summary>
		/// Looked up on every access, so every subclass uses whatever service is registered at that
		/// moment.
		/// </summary>
		protected static IElnerexXmppServices XmppServices
		{
		    get => WildcatClientServiceFinder.FindService<IElnerexXmppServices>();
		}

        protected static WildcatXmppClient XmppClient
		{
			get => XmppServices.XmppClient;
        }

        protected static Jid ClientJid
		{
			get => XmppServices.ClientJid;
		}

		/// <summary>
		/// Checks the Xmpp server connection status.
		/// </summary>
		/// <param name="assertIfFail">if set to <c>true</c> [assert if fail].</param>
		/// <returns><c>true</c> if the client has an active connection</returns>
		protected static bool CheckActiveConnection(bool assertIfFail = true)
		{
			return XmppServices.CheckActiveConnection(assertIfFail);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer passes false. Overrides must release managed members only when disposing
		/// is true.
		/// </summary>
		~WildcatXmppObject()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}

	/// <summary>
	/// Immutable pair of a jid and its read-only flag.
	/// </summary>
	internal class MapPresenceData
	{
		public MapPresenceData(Jid jid, bool isReadOnly)
		{
			_jid = jid;
			_isReadOnly = isReadOnly;
		}

		public Jid Jid => _jid;

	    public bool ReadOnly => _isReadOnly;

	    private readonly Jid _jid;
        private readonly bool _isReadOnly;
	}
}
