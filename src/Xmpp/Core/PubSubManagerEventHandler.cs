/*
 * Parses incoming pub/sub event messages and routes what they carry. OnEvent drops messages not
 * addressed to a user at a server, and, when a resource is present, those whose full jid differs
 * from the client's. It then processes every child of each event element. Items on a node-less or
 * known-account node are unwrapped from CDATA and passed to the notification services. Items on an
 * open map node have their distinct ids handed to the delegate, and a delete on an open map is
 * reported as a document deletion. The notification and event services are looked up once in the
 * constructor, so the service list must already be published when the handler is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elnerex.Wildcat.AceClient.Xmpp.Services;
using Matrix;
using Matrix.Xmpp.Client;
using System.Xml.Linq;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	internal class PubSubManagerEventHandler
	{
		#region Data Members

		//this callback is defined in order to remove a circular dependency.
		private readonly Action<string, List<string>> _processItemIdsDelegate;

		/// <summary>
		/// Both fields are cached at construction and stay null if no registered service matched at
		/// that moment.
		/// </summary>
		private readonly IPubSubEventServices _pubsubEventServices;
		private readonly IPubSubNotificationServices _pubsubNotificationServices;
		#endregion

		#region Constructors

		public PubSubManagerEventHandler(Action<string, List<string>> processItemIdsDelegate)
		{
			_processItemIdsDelegate = processItemIdsDelegate;
			_pubsubNotificationServices = WildcatClientServiceFinder.FindService<IPubSubNotificationServices>();
			_pubsubEventServices = WildcatClientServiceFinder.FindService<IPubSubEventServices>();
		}

		#endregion

		#region Public Methods

		public void OnEvent(object sender, MessageEventArgs e)
		{
			Jid jid = e.Message.To;
			if (string.IsNullOrEmpty(jid.User) || string.IsNullOrEmpty(jid.Server))
			{
				return;
			}

			// A bare jid is accepted without comparison; only a full jid must equal the client's
			// jid.
			if (!string.IsNullOrEmpty(jid.Resource))
			{
				Jid wildcatXmppClientJid = XmppServices.ClientJid;
				if (!jid.Equals(wildcatXmppClientJid))
				{
					return;
				}
			}

			IEnumerable<XElement> eventElements = e.Message.Elements().FilterByLocalName("event");
			foreach (XElement eventElement in eventElements)
			{
				ProcessEventElement(eventElement);
			}
		}

		#endregion

		#region Private Methods 

		private void ProcessEventElement(XElement eventElement)
		{
			foreach (XElement element in eventElement.Elements())
			{
				// The try sits inside the loop, so one failing child is logged and its siblings
				// are still processed.
				try
				{
					if (element.Name.LocalName == "items")
					{
						ProcessItemsElement(element);
					}
					else if (element.Name.LocalName == "delete")
					{
						string node = element.GetAttribute("node");
						if (!string.IsNullOrEmpty(node) && XmppServices.IsOpenMap(node))
						{
							_pubsubEventServices.OnDocumentDeleted(node);
						}
					}
				}
				catch (Exception ex)
				{
					LogWriter.LogError("PubSubManagerEventHandler.ProcessEventElement() exception: ", ex.Message, AceClientLogCategory.Xmpp);
				}
			}
		}

		private void ProcessItemsElement(XElement itemsElement)
		{
			IEnumerable<XElement> itemElements = itemsElement.Elements().FilterByLocalName("item");
			string nodeAttributeValue = itemsElement.GetAttribute("node");
			if (string.IsNullOrEmpty(nodeAttributeValue))
			{
				// Notifications on a node-less items element carry no account id.
				ProcesNotificationElements(itemElements, ProcessNotificationElement);
				return;
			}
			
			// The account check comes before the map check, so a node matching both is treated as
			// an account.
			if (XmppServices.IsKnownAccount(nodeAttributeValue))
			{
				ProcesNotificationElements(itemElements, (notificationXml, user) => ProcessNotificationElement(nodeAttributeValue, notificationXml, user));
				return;
			}
			
			if (XmppServices.IsOpenMap(nodeAttributeValue))
			{
				// Duplicate ids are dropped in order; for example, ids a, b, a become [a, b].
				List<string> itemIds = itemElements.Select(item => item.GetAttribute("id")).Distinct().ToList();
				_processItemIdsDelegate(nodeAttributeValue, itemIds);
			}
		}

		/// <summary>
		/// For each item, only the first entry whose first node is CDATA is parsed and passed on,
		/// and the break skips the rest. A parse exception propagates to the per-child catch in
		/// ProcessEventElement.
		/// </summary>
		private static void ProcesNotificationElements(IEnumerable<XElement> itemElements, Action<XElement, string> processNotificationElement)
		{
			foreach (XElement itemElement in itemElements)
			{
				foreach (XElement entry in itemElement.Elements().FilterByLocalName("entry"))
				{
					if (entry.FirstNode is XCData)
					{
						XElement notificationXml = XElement.Parse(entry.Value);
						if (notificationXml != null)
						{
							// The issuing user is the user part of the entry's from attribute.
							string user = new Jid(entry.GetAttribute("from")).User;
							processNotificationElement(notificationXml, user);
							break;
						}
					}
				}
			}
		}

		private void ProcessNotificationElement(XElement notificationXml, String issuingUserId)
		{
			_pubsubNotificationServices.ProcessNotificationElement(notificationXml, issuingUserId);
		}

		private void ProcessNotificationElement(String accountId, XElement notificationXml, String issuingUserId)
		{
			_pubsubNotificationServices.ProcessNotificationElement(accountId, notificationXml, issuingUserId);
		}
		#endregion

		#region Helper Functions

		/// <summary>
		/// The service is resolved on every access, so it always comes from the currently published
		/// list.
		/// </summary>
		private static IElnerexXmppServices XmppServices
		{
			get
			{
				return WildcatClientServiceFinder.FindService<IElnerexXmppServices>();
			}
		}

		#endregion
	}
}
