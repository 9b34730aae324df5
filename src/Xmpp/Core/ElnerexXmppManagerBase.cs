/*
 * Owns one XMPP client plus presence, pub/sub and discovery managers, and routes their callbacks
 * to the WildcatClientHost. Initialize builds the client, the notification services and a service
 * list (this manager, the notification services, ElnerexXmppServices), publishes that list through
 * WildcatClientServiceFinder, and then builds the managers wired to private handlers. The host,
 * notification host, play-transaction delegate and delta-published callback must be set before
 * Initialize, because they are copied into the objects built there. A connect proceeds from
 * OnConnected to domain discovery and then to OnDiscoInitialized, which tells the host the result.
 * Discovered map or account nodes are subscribed to, and missing ones are created. Terminate
 * releases the managers and the client and sets them to null, so a reconnect needs Initialize
 * again.
 */
using Elnerex.Wildcat.AceClient;
using Elnerex.Wildcat.AceClient.Xmpp.Services;
using Matrix;
using Matrix.Xmpp.Base;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.ComponentModel;

	internal abstract class ElnerexXmppManagerBase : IPubSubEventServices, IAceClientService, IXmppBasicServices, IDisposable
	{
		#region Data Members

		private bool _disposed;

		private WildcatClientHost _host;

		private IWildcatNotificationHost _notificationHost;

		private WildcatXmppClient _xmppClient;

		private WildcatPresenceManager _wildcatPresenceManager;

		private WildcatPubSubManager _wildcatPubSubManager;

		private WildcatDiscoManager _wildcatDiscoManager;

		private List<IAceClientService> _services;

		private PubSubNotificationServices _pubSubNotificationServices;

		private PlayTransactionDelegate _playTransactionDelegate;

		private Action<bool, string> _onDeltaPublishedCallback;

		protected readonly string _logWriterDescription = "Elnerex Xmpp Manager";
		#endregion

		#region IAceClientService Implementation

		/// <summary>
		/// Returns this instance when it can be cast to T, otherwise null. This lets the service
		/// finder ask each listed service in turn.
		/// </summary>
		public T FindService<T>() where T : class, IAceClientService
		{
			if (typeof(T).IsAssignableFrom(GetType()))
			{
				return this as T;
			}
			return null;
		}

		public void SetHost(WildcatClientHost host)
		{
			_host = host;
		}

		public void SetNotificationHost(IWildcatNotificationHost notificationHost)
		{
			_notificationHost = notificationHost;
		}

		/// <summary>
		/// The delegate is only read in Initialize, so setting it afterwards does not change the
		/// pub/sub manager already built. The same holds for the delta-published callback.
		/// </summary>
		public void SetPlayTransactionDelegate(PlayTransactionDelegate playTransactionDelegate)
		{
			_playTransactionDelegate = playTransactionDelegate;
		}

		public void SetDeltaPublishedCallback(Action<bool, string> callback)
		{
			_onDeltaPublishedCallback = callback;
		}
		#endregion

		#region IDisposable Implementation

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The _disposed flag limits cleanup to one pass. With disposing false, nothing managed is
		/// touched.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// All null once Terminate has run.
					_wildcatPresenceManager?.Dispose();
					_wildcatPubSubManager?.Dispose();
					_wildcatDiscoManager?.Dispose();
					_xmppClient?.Dispose();

					_wildcatPresenceManager = null;
					_wildcatPubSubManager = null;
					_wildcatDiscoManager = null;
					_xmppClient = null;
				}
				_disposed = true;
			}
		}

		#endregion

		#region Virtual Functions 

		public virtual void Initialize()
		{
			// Each call creates a fresh client, which replaces the one Terminate closed and set to
			// null.
			_xmppClient = new WildcatXmppClient();

			_pubSubNotificationServices = new PubSubNotificationServices(_notificationHost)
			{
				OnWelcomeNotificationReceived = OnWelcomeNotificationReceived,
				OnDocumentSaved = OnDocumentSaved
			};

			_services =
				new List<IAceClientService>
				{
					this,
					_pubSubNotificationServices,
					new ElnerexXmppServices(this)
				};

			// The list is stored statically, so the latest Initialize replaces any earlier list
			// for every caller of FindService. Because this instance is listed first, a type it
			// implements resolves to it.
			WildcatClientServiceFinder.Services = _services.AsReadOnly();

			_wildcatPresenceManager = new WildcatPresenceManager
			{
				OnPresenceChanged = OnPresenceChanged
			};

			_wildcatPubSubManager = new WildcatPubSubManager
			{
				OnMapNodeCreated = OnMapNodeCreated,
				OnSubscribedToMapNode = OnSubscribedToMapNode,
				OnUnSubscribedFromMapNode = OnUnsubscribedFromMapNode,
				OnPayloadDataProcessed = OnPayloadDataProcessed,
				OnItemsRetracted = OnItemsRetracted,
				OnDeltaPublished = _onDeltaPublishedCallback,
				PlayTransactionDelegate = _playTransactionDelegate
			};

			_wildcatDiscoManager = new WildcatDiscoManager
			{
				OnInitialized = OnDiscoInitialized,
				OnMapNodeDiscovered = OnMapInfoDiscovered,
				OnAccountInfoDiscovered = OnAccountInfoDiscovered
			};
		}

		public virtual void Terminate()
		{
			LogWriter.LogDebugInfo("Terminate() begin", _logWriterDescription, AceClientLogCategory.Xmpp);
			// Returning early when the client is null makes repeated Terminate calls do nothing.
			if (XmppClient == null)
			{
				LogWriter.LogDebugInfo("Terminate(): Connection already closed", _logWriterDescription, AceClientLogCategory.Xmpp);
				return;
			}

			// Unavailable presence, presence data and account unsubscription are sent only in an
			// established session, while the client and managers still exist.
			if (Connected)
			{
				XmppClient.SendUnavailablePresence();
				WildcatPresenceManager.SendPresenceData();
				WildcatPubSubManager.UnsubscribeFromAccounts();
			}

			// The notification callbacks are cleared before the managers are disposed, so a late
			// notification cannot reach a disposed disco or pub/sub manager.
			_pubSubNotificationServices.OnWelcomeNotificationReceived = null;
			_pubSubNotificationServices.OnDocumentSaved = null;

			DisposeManagers();

			_xmppClient.Close();
			_xmppClient.Dispose();
			_xmppClient = null;

			// Connected still holds its earlier value here. The host gets OnDisconnected only for
			// a session that had bound; failed attempts are reported by callers through
			// OnFailedToConnect.
			if (Connected)
			{
				Connected = false;
				_host.OnDisconnected();
			}
			LogWriter.LogDebugInfo("Terminate() done", _logWriterDescription, AceClientLogCategory.Xmpp);
		}

		/// <summary>
		/// All three managers are assumed to exist, which holds whenever the client exists, because
		/// Initialize creates them together and Terminate clears them together.
		/// </summary>
		private void DisposeManagers()
		{
			_wildcatPresenceManager.Dispose();
			_wildcatPresenceManager = null;
			_wildcatPubSubManager.Dispose();
			_wildcatPubSubManager = null;
			_wildcatDiscoManager.Dispose();
			_wildcatDiscoManager = null;
		}

		public void OnDocumentDeleted(string mapGuid)
		{
			_host.OnDocumentNodeDeleted(mapGuid);
		}

		#endregion

		#region Disco Manager Event Handlers

		/// <summary>
		/// On failure, Connected is already true from OnConnected. The host therefore receives
		/// OnDisconnected from Terminate first and then OnConnected(false,
		/// XmppPubSubServiceNotFound).
		/// </summary>
		private void OnDiscoInitialized(bool succeded)
		{
			if (succeded)
			{
				_host.OnConnected(true, ApplicationExceptionType.None);
			}
			else
			{
				Terminate();
				_host.OnConnected(false, ApplicationExceptionType.XmppPubSubServiceNotFound);
			}
		}

		/// <summary>
		/// A map node that is found is subscribed to, and one that is not found is created.
		/// </summary>
		private void OnMapInfoDiscovered(bool succeeded, MapNodeQueryData data)
		{
			if (succeeded)
			{
				WildcatPubSubManager.SubscribeToMapNode(data);
			}
			else
			{
				WildcatPubSubManager.CreateMapNode(data);
			}
		}

		/// <summary>
		/// Accounts follow the same rule: subscribe when the node exists, create it otherwise.
		/// </summary>
		private void OnAccountInfoDiscovered(bool succeeded, string accountGuid)
		{
			if (succeeded)
			{
				WildcatPubSubManager.SubscribeToAccountNode(accountGuid);
			}
			else
			{
				WildcatPubSubManager.CreateAccountNode(accountGuid);
			}
		}

		#endregion

		#region PubSub Manager Callbacks

		/// <summary>
		/// Connected is set before discovery starts, so a discovery failure goes through the
		/// established-session branch of Terminate.
		/// </summary>
		protected void OnConnected(Jid jid)
		{
			Connected = true;
			ClientJid = jid;
			WildcatDiscoManager.DiscoverDomainInfo(jid.Server);
		}

		protected void OnFailedToConnect(ApplicationExceptionType exceptionType)
		{
			_host.OnConnected(false, exceptionType);
		}

		/// <summary>
		/// Only a failed creation is reported to the host; a success raises nothing here.
		/// </summary>
		private void OnMapNodeCreated(bool succeeded, string mapGuid)
		{
			if (!succeeded)
			{
				_host.OnSubscribedToMap(mapGuid, false, ApplicationExceptionType.XmppSubscribeCreateNodeFailed);
			}
		}

		/// <summary>
		/// After a successful subscribe, local presence for the map, with its read-only flag, is
		/// recorded and broadcast.
		/// </summary>
		private void OnSubscribedToMapNode(bool succeded, MapNodeQueryData data)
		{
			if (succeded)
			{
				_host.OnSubscribedToMap(data.MapGuid, true, ApplicationExceptionType.None);
				WildcatPresenceManager.AddLocalPresence(data.MapGuid, data.ReadOnly);
				WildcatPresenceManager.SendPresenceData();
			}
			else
			{
				_host.OnSubscribedToMap(data.MapGuid, false, ApplicationExceptionType.XmppSubscribeFailed);
			}
		}

		private void OnUnsubscribedFromMapNode(bool succeeded, string mapGuid)
		{
			// Local presence is removed whether or not the unsubscribe succeeded, so the map stops
			// being advertised in either case.
			WildcatPresenceManager.RemoveLocalPresence(mapGuid);
			if (succeeded)
			{
				if (WildcatPresenceManager != null)
				{
					WildcatPresenceManager.SendPresenceData();
				}
				_host.OnUnsubscribedFromMap(mapGuid, true, ApplicationExceptionType.None);
			}
			else
			{
				_host.OnUnsubscribedFromMap(mapGuid, false, ApplicationExceptionType.XmppUnsubscribeFailed);
			}
		}

		private void OnPayloadDataProcessed(bool succeded, string mapGuid)
		{
			if (succeded)
			{
				_host.OnPendingDeltasLoaded(mapGuid, true, ApplicationExceptionType.None);
			}
			else
			{
				_host.OnPendingDeltasLoaded(mapGuid, false, ApplicationExceptionType.XmppError);
			}
		}

		private void OnItemsRetracted(bool succeeded, string mapGuid)
		{
			if (succeeded)
			{
				_host.OnRetractedItems(mapGuid, true, ApplicationExceptionType.None);
			}
			else
			{
				_host.OnRetractedItems(mapGuid, false, ApplicationExceptionType.XmppRetractItemsFailed);
			}
		}

		#endregion

		#region Wildcat Client Host Callbacks

		/// <summary>
		/// A welcome notification starts discovery of that account's node, which leads to
		/// OnAccountInfoDiscovered.
		/// </summary>
		private void OnWelcomeNotificationReceived(string accountGuid)
		{
			_wildcatDiscoManager.DiscoverAccountNode(accountGuid);
		}

		private void OnDocumentSaved(string mapGuid, List<string> ids)
		{
			_wildcatPubSubManager.OnDocumentSaved(mapGuid, ids);
		}

		#endregion

		#region Presence Manager Callbacks

		private void OnPresenceChanged(String mapGuid)
		{
			_host.OnUpdatePresence(mapGuid);
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Set true in OnConnected and set false by Terminate and by the derived Initialize.
		/// </summary>
		public bool Connected
		{
			get;
			protected set;
		}

		public Jid ClientJid
		{
			get;
			protected set;
		}

		public Jid PubSubServiceJid
		{
			get;
			set;
		}

		public WildcatXmppClient XmppClient
		{
			get
			{
				return _xmppClient;
			}
		}

		/// <summary>
		/// The value is only readable between Initialize and Terminate, because it dereferences the
		/// client field.
		/// </summary>
		public Jid UserName
		{
			get { return _xmppClient.Username; }
		}

		#endregion 

		#region Test for Connection

		public bool CheckActiveConnection(bool assertIfFail = true)
		{
			// True only while a client exists, its stream is active and a bind has succeeded; the
			// argument does not affect the result.
			return ((XmppClient != null) && XmppClient.StreamActive && Connected);
		}

		#endregion

		#region Helper Functions

		/// <summary>
		/// These manager properties return null after Terminate or Dispose.
		/// </summary>
		public WildcatPresenceManager WildcatPresenceManager
		{
			get
			{
				return _wildcatPresenceManager;
			}
		}

		public WildcatPubSubManager WildcatPubSubManager
		{
			get
			{
				return _wildcatPubSubManager;
			}
		}

		public WildcatDiscoManager WildcatDiscoManager
		{
			get
			{
				return _wildcatDiscoManager;
			}
		}
		#endregion
	}
}
