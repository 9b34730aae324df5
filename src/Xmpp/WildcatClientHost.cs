/*
 * Relays connection and map callbacks to another IWildcatClientHost supplied through SetHost,
 * posting each one to RestSyncronizationContext rather than calling it directly. A connected flag
 * is set by OnConnected and cleared by OnDisconnected. Every other callback is dropped with a
 * trace line while that flag is false. Each posted callback is wrapped so that an exception it
 * throws is logged rather than propagated.
 */
using System;
using System.Threading;
using Elnerex.Wildcat.RestClient;
using System.Diagnostics;
using Elnerex.Wildcat.AceClient.Xmpp.Core;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    /// <summary>
    /// Routes callbacks from ElnerexXmppManager to Wildcat.
    /// Wraps function calls and posts callbacks back to Wildcat thread.
    /// </summary>
    internal class WildcatClientHost : IWildcatClientHost
    {
        public WildcatClientHost()
        {
            // Sets up the synchronization context that ExecuteCallback later posts to, so it runs
            // before any callback can be posted.
            RestSyncronizationContext.SetSynchronizationContext();
        }

        public void SetHost(IWildcatClientHost host)
        {
            _host = host;
        }

        public bool Connected
        {
            // True only when a host has been set and the last connection callback left the flag
            // set.
            get { return _host != null && _connected; }
        }

        public void OnConnected(bool succeeded, ApplicationExceptionType exceptionType = ApplicationExceptionType.None)
        {
            // The flag follows exceptionType, not succeeded, so a call with succeeded false but no
            // exception type still marks the host connected.
            if (exceptionType == ApplicationExceptionType.None)
            {
                _connected = true;
            }
            else
            {
                _connected = false;
            }

            // post a connected/disconnected callback
            if (_host != null)
            {
                // The lambda reads _host when the posted callback runs, not when it is posted; a
                // host swapped or cleared in between receives the call or causes an exception that
                // CallbackWraper logs.
                ExecuteCallback(() => _host.OnConnected(succeeded, exceptionType));
            }
        }

        public void OnDisconnected()
        {
            // Cleared before the disconnect is posted, so map callbacks arriving afterwards are
            // skipped at once.
            _connected = false;
            // post a connected/disconnected callback
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnDisconnected());
            }
        }

        public void OnSubscribedToMap(string mapGuid, bool succeded, ApplicationExceptionType exceptionType = ApplicationExceptionType.None)
        {
            // While disconnected, the notice is dropped with only a trace line and is not queued
            // for later.
            if (!_connected)
            {
                Trace.WriteLine("OnSubscribedToMap() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnSubscribedToMap(mapGuid, succeded, exceptionType));
            }
        }

        public void OnUnsubscribedFromMap(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType = ApplicationExceptionType.None)
        {
            if (!_connected)
            {
                Trace.WriteLine("OnUnsubscribedFromMap() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnUnsubscribedFromMap(mapGuid, succeeded, exceptionType));
            }
        }


        public void OnPendingDeltasLoaded(string mapGuid, bool succeeded, ApplicationExceptionType exceptionType = ApplicationExceptionType.None)
        {
            if (!_connected)
            {
                Trace.WriteLine("OnPendingDeltasLoaded() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnPendingDeltasLoaded(mapGuid, succeeded, exceptionType));
            }
        }

        public void OnUpdatePresence(string mapGuid)
        {
            if (!_connected)
            {
                Trace.WriteLine("OnUpdatePresence() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnUpdatePresence(mapGuid));
            }
        }

        public void OnRetractedItems(string mapGuid, bool succeeded, 
            ApplicationExceptionType exceptionType = ApplicationExceptionType.None)
        {
            if (!_connected)
            {
                Trace.WriteLine("OnRetractedItems() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnRetractedItems(mapGuid, succeeded, exceptionType));
            }
        }

        public void OnDocumentNodeDeleted(string mapGuid)
        {
            if (!_connected)
            {
                Trace.WriteLine("OnDocumentNodeDeleted() skipped");
                return;
            }
            if (_host != null)
            {
                ExecuteCallback(() => _host.OnDocumentNodeDeleted(mapGuid));
            }
        }

        private static void CallbackWraper(System.Action callback)
        {
            // Do "Exception Shielding" to guard against app crashes due
            // to unhandled exceptions occuring on the shared network thread
            try
            {
                callback();
            }
            catch (Exception e)
            {
                // Logged as an internal error in the XMPP category with the exception message and
                // the method that threw; the exception goes no further.
                LogWriter.LogInternalError(string.Format("WildcatClientHost.ExecuteCallback() exception: {0}; TargetSite = {1}",
                    e.Message, e.TargetSite));
            }
        }

        private static void ExecuteCallback(System.Action callback)
        {            
            // The state argument is unused because the callback is captured in the lambda; every
            // post goes through CallbackWraper for the exception shielding.
            RestSyncronizationContext.Post(new SendOrPostCallback(s => CallbackWraper(callback)), null);
        }

        /// <summary>
        /// Written only by OnConnected and OnDisconnected; the map and presence methods read it as
        /// their gate.
        /// </summary>
        private bool _connected = false;
        private IWildcatClientHost _host;
    }
}
