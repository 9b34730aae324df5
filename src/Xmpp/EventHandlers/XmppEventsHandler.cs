/*
 * Event callbacks for the XMPP connection that keep the WildcatClient's connection state and host
 * up to date. On bind the client is marked connected, given its full Jid and a discovery query to
 * its domain, and the connection timeout timer is stopped. On close or error it is marked
 * disconnected and its XmppClient is disposed and cleared. Auth failures and closes are reported
 * to the host; sent and received XML is only traced.
 */
using System;
using System.Diagnostics;
using System.Net.Security;
using System.Windows.Forms;
using Matrix;
using Matrix.Xmpp.Sasl;
using Matrix.Xmpp.Client;
using Matrix.Xml;
using Matrix.Xmpp;
using Matrix.Xmpp.Register;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Exceptions;

namespace Elnerex.Wildcat.AceClient.Xmpp.EventHandlers
{
    internal class XmppEventsHandler
    {
        private const string XMLNS_JABBER_CLIENT = "jabber:client";
        private const string PRESENCE_FROM_ATTRIBUTE = "from";

        private DiscoManager _discoManager = null;
        private XmppClient _xmppClient = null;
        private WildcatClient _wildCatClient = null;
        private PresenceManager _presenceManager = null;

        /// <summary>
        /// The XmppClient, DiscoManager and PresenceManager are captured only if the client's
        /// XMPPClient already exists, so this handler must be built after it, or OnBind has no
        /// DiscoManager to call.
        /// </summary>
        internal XmppEventsHandler(WildcatClient wildcatClient)
        {
            if (wildcatClient != null)
            {
                this._wildCatClient = wildcatClient;
                if (_wildCatClient.XMPPClient != null)
                {
                    this._xmppClient = wildcatClient.XMPPClient;
                    this._discoManager = _wildCatClient.DiscoManager;
                    this._presenceManager = _wildCatClient.PresenceManager;
                }
            }
        }
        /// <summary>
        /// Handles the login
        /// </summary>
        internal void OnLogin(object sender, Matrix.EventArgs e)
        {
        }
        /// <summary>
        /// Handles authentication error
        /// </summary>
        internal void OnAuthError(object sender, SaslEventArgs e)
        {
            ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Authorization error", "XMPP", "Xmpp Events Handler"));

            // Connected is cleared and the host told of the failure only when a host exists;
            // without one, only the log entry is written.
            if (_wildCatClient.Host != null)
            {
                _wildCatClient.Connected = false;
                _wildCatClient.Host.OnConnected(false, ApplicationExceptionType.XmppAuthorizationFailed);
            }
        }
        /// <summary>
        /// Handles the bind
        /// </summary>
        internal void OnBind(object sender, JidEventArgs e)
        {
            _wildCatClient.Connected = true;

            ClientLogManager.LogWriter.Log(LogLevel.Debug, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Debug, "Xmpp bound successfully", "XMPP", "Xmpp Events Handler"));

            // Builds the full Jid from user name, domain and the XmppClient's Id as the third
            // part.
            _wildCatClient.ClientJid = new Jid(_wildCatClient.UserName, _wildCatClient.Domain, _wildCatClient.XMPPClient.Id);

            Jid queryRecepient = new Jid(_wildCatClient.Domain);
            _discoManager.DiscoverInformation(queryRecepient);
            // Stopping the timer only after bind means a connection that never binds still runs
            // into the timeout.
            _wildCatClient.ConnectionTimeoutTimer.Stop();
        }

        /// <summary>
        /// Handles the close event
        /// </summary>
        internal void OnClose(object sender, Matrix.EventArgs e)
        {
            _wildCatClient.Connected = false;

            ClientLogManager.LogWriter.Log(LogLevel.Debug, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Debug, "Called XMPP:OnClose", "XMPP", "Xmpp Events Handler"));

            // The client is disposed and nulled, so a later connection needs a new XmppClient;
            // this handler still holds its own earlier reference.
            if (_wildCatClient.XMPPClient != null)
            {
                _wildCatClient.XMPPClient.Dispose();
                _wildCatClient.XMPPClient = null;
            }

            if (_wildCatClient.Host != null)
            {
                ClientLogManager.LogWriter.Log(LogLevel.Debug, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Debug, "Xmpp closed successfully", "XMPP", "Xmpp Events Handler"));
                _wildCatClient.Host.OnDisconnected();
            }
        }

        /// <summary>
        /// Handles the validate certificate event
        /// </summary>
        internal void OnValidateCertificate(object sender, CertificateEventArgs e)
        {
            // Accepts the server certificate only when the TLS layer reports no policy errors.
            e.AcceptCertificate = e.SslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Handles the error event
        /// </summary>
        internal void OnError(object sender, ExceptionEventArgs e)
        {
            _wildCatClient.Connected = false;

            ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Xmpp error: " + e.Exception.Message, "XMPP", "Xmpp Events Handler"));

            Trace.WriteLine("XMPP Error : " + e.Exception.Message);

            // Unlike OnClose, the host is not notified here. The client is closed, then disposed,
            // then cleared.
            if (_wildCatClient.XMPPClient != null)
            {
                _wildCatClient.XMPPClient.Close();
                _wildCatClient.XMPPClient.Dispose();
                _wildCatClient.XMPPClient = null;
            }
        }

        /// <summary>
        /// Handles the send xml event
        /// </summary>
        internal void OnSendXml(object sender, TextEventArgs e)
        {
            // Raw outgoing XML goes only to Trace output.
            Trace.WriteLine("SEND : " + e.Text);
        }

        /// <summary>
        /// Handles the recieves xml event
        /// </summary>
        internal void OnReceiveXml(object sender, TextEventArgs e)
        {
            Trace.WriteLine("RECV : " + e.Text);
        }
    }
}
