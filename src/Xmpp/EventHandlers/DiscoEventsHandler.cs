/*
 * Runs the XMPP service-discovery steps of connecting and of setting up pubsub nodes, with all
 * state held on the shared WildcatClient. A disco info result that names a node subscribes the
 * client to that node; one without a node is taken as the domain's reply, so the handler hooks
 * OnDiscoItemsResult and asks the domain for its items. OnDiscoItemsResult looks for the item
 * named "Publish-Subscribe service", stores its Jid as PubSubServiceJid, sends an available
 * presence and reports success or failure to the host through OnConnected. A disco info error on a
 * node goes to ConfigureAccountNode or ConfigureMapNode, which on a 404 build a configuration
 * form, record the create-node IQ id against the node name and send the IQ with a reply callback.
 */
using System;
using System.Collections.Generic;
using Matrix;
using Matrix.Xmpp;
using Matrix.Xmpp.Client;
using Matrix.Xmpp.Disco;
using Matrix.Xmpp.PubSub;
using Matrix.Xmpp.XData;
using Elnerex.IO.Log;
using Elnerex.IO.Log.Client;
using Elnerex.Wildcat.AceClient.Exceptions;

namespace Elnerex.Wildcat.AceClient.Xmpp.EventHandlers
{
  /// <summary>
  /// Handles xmpp disco events from the remote host.
  /// </summary>
  internal class DiscoEventsHandler
  {
    #region Constants

    /// <summary>
    /// Compared with == against each disco item's Name, so the match is exact and case-sensitive.
    /// </summary>
    private const string PUBSUB_SERVICE_TAG = "Publish-Subscribe service";

    private const string IQ_ID_ATTRIBUTE          = "id";
    private const string IQ_INFO_NODE_ATTRIBUTE   = "node";
    private const string IQ_CODE_ATTRIBUTE        = "code";
    /// <summary>
    /// Compared as a string with the error's code attribute; only this value leads to node
    /// creation.
    /// </summary>
    private const string IQ_NOT_FOUND_ERROR_CODE  = "404";

    private const string PUBSUB_FIELD_OWNER         = "pubsub#owner";
    private const string PUBSUB_FIELD_TYPE          = "pubsub#type";
    /// <summary>
    /// Node type written into map nodes; account nodes use ACCOUNT_TYPE in its place.
    /// </summary>
    private const string PUBSUB_FIELD_TYPE_VALUE    = "http://schemas.example/Denali/Model/2005";
    private const string PUBSUB_FIELD_TITLE         = "pubsub#title";
    private const string PUBSUB_FIELD_TITLE_VALUE   = "ACE Session";
    private const string PUBSUB_FIELD_MAXPAYLOADSIZE      = "pubsub#max_payload_size";
    private const string PUBSUB_FIELD_PRESISTITEMS        = "pubsub#persist_items";
    private const string PUBSUB_FIELD_MAXITEMS            = "pubsub#max_items";
    private const string PUBSUB_FIELD_ACCESSMODEL         = "pubsub#access_model";
    /// <summary>
    /// Roster access model; the roster group allowed is set per node in the Configure methods.
    /// </summary>
    private const string PUBSUB_FIELD_ACCESSMODEL_VALUE   = "roster";
    private const string PUBSUB_FIELD_ROSTERGROUPSALLOWED = "pubsub#roster_groups_allowed";
    private const string PUBSUB_FIELD_PUBLISHMODEL        = "pubsub#publish_model";
    private const string PUBSUB_FIELD_PUBLISHMODEL_VALUE  = "subscribers";
    private const string PUBSUB_FIELD_PUBLISHMODEL_OPEN   = "open";
    private const string PUBSUB_FIELD_SENDLASTPUBLISHEDITEM       = "pubsub#send_last_published_item";
    private const string PUBSUB_FIELD_SENDLASTPUBLISHEDITEM_VALUE = "never";
    private const string PUBSUB_FIELD_NOTIFYRETRACT       = "pubsub#notify_retract";
    private const string PUBSUB_FIELD_ITEMREPLY           = "pubsub#itemreply";
    private const string PUBSUB_FIELD_ITEMREPLY_VALUE     = "publisher";
    private const string PUBSUB_FIELD_SENDITEMSUBSCRIBE   = "pubsub#send_item_subscribe";
    private const string PUBSUB_FIELD_DELIVERPAYLOADS     = "pubsub#deliver_payloads";
    private const string PUBSUB_FIELD_NOTIFY_SUB          = "pubsub#notify_sub";
    private const string PUBSUB_FIELD_NOTIFYDELETE        = "pubsub#notify_delete";

    private const string PRESENCE_FROM_ATTRIBUTE = "from";

    private const string ACCOUNT_TITLE  = "Application Messages and Events";
    private const string ACCOUNT_TYPE   = "http://jabber.org/protocol/xhtml-im";
    #endregion

    #region Fields

    /// <summary>
    /// Supplies the managers, JIDs, domain and host callback that every handler here reads and
    /// writes.
    /// </summary>
    private WildcatClient _wildcatClient;

    #endregion

    #region Initialization

    /// <summary>
    /// Initializes a new instance of the <see cref="DiscoEventsHandler"></see> class.
    /// </summary>
    internal DiscoEventsHandler(WildcatClient wildcatClient)
    {
      if(wildcatClient != null)
      {
        _wildcatClient = wildcatClient;
      }
    }

    #endregion
    #region Event Handlers
    
    /// <summary>
    /// The node attribute on the info element picks the path: a node name means a node's info came
    /// back, and a null or empty one means the domain's.
    /// </summary>
    internal void OnDiscoInfoResult(object sender, DiscoIqEventArgs e)
    {
      // Null and empty count the same, so node="" takes the domain branch.
      if(e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE) != null &&  e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE) != string.Empty)
      {
        string entityGuid = e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE);
        // Both branches subscribe to the same node with the same JIDs; only the callback differs,
        // OnSubscribeToAccountNode or OnSubscribeToMapNode.
        if(_wildcatClient.AccountsManager.IsAccount(entityGuid))
        {
          ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Received dico info on map: " + entityGuid, "XMPP", "Disco Events Handler"));
          // PubSubServiceJid is the value OnDiscoItemsResult stores once the pubsub service has
          // been found.
          _wildcatClient.PubSubManager.Subscribe(_wildcatClient.PubSubServiceJid, entityGuid, _wildcatClient.ClientJid, _wildcatClient.PubSubEventHandler.OnSubscribeToAccountNode);
        }
        else
        {
          ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Received dico info on map: " + entityGuid, "XMPP", "Disco Events Handler"));
          _wildcatClient.PubSubManager.Subscribe(_wildcatClient.PubSubServiceJid, entityGuid, _wildcatClient.ClientJid, _wildcatClient.PubSubEventHandler.OnSubscribeToMapNode);
        }
      }
      else
      {
        ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Received dico info on domain", "XMPP", "Disco Events Handler"));
        // Items are requested from a Jid built from the client's Domain string.
        Jid domainJid = new Jid(_wildcatClient.Domain);
        DiscoManager discoManager = _wildcatClient.DiscoManager;
        // The handler is attached before DiscoverItems so the items reply reaches it; += adds one
        // subscription each time this branch runs.
        discoManager.OnDiscoItemsResult += OnDiscoItemsResult;
        discoManager.DiscoverItems(domainJid);
      }
    }

    /// <summary>
    /// Ends the connect sequence by finding the pubsub service among the domain's items and telling
    /// the host the outcome.
    /// </summary>
    internal void OnDiscoItemsResult(object sender, DiscoIqEventArgs e)
    {
      // An error reply is only logged; the method carries on and still reads e.Items below.
      if (e.Iq.Type == IqType.Error)
      {
        ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Disco Items Error", "XMPP", "Disco Events Handler"));
      }
      // Once a service Jid is known, later item results return here without calling the host
      // again.
      if (_wildcatClient.PubSubServiceJid != null)
      {
        return;
      }
      // Becomes true only when an item with the service name also has a non-null Jid.
      bool pubServiceFound = false;

      try 
      { 
        IEnumerable<Matrix.Xmpp.Disco.Item> items = e.Items.GetItems();
        // Every matching item is handled, so with several matches the last Jid is kept and a
        // presence is sent for each.
        foreach (Matrix.Xmpp.Disco.Item item in items)
        {
          if (item.Name == PUBSUB_SERVICE_TAG)
          {
            if (item.Jid != null)
            {
              pubServiceFound = true;
              _wildcatClient.PubSubServiceJid = item.Jid;
              // Presence goes out as soon as the service is found, before the host hears of the
              // connection.
              SendEmptyPresence();
            }
          }
        }
      }
      catch (Exception ex)
      {
        ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Error finding pubsub service: " + ex.Message, "XMPP", "Disco Events Handler"));
        // The connection is closed, and the flag keeps whatever value it had, so the report below
        // still runs.
        _wildcatClient.DiscoManager.XmppClient.Close();
      }
      // The host is told in either outcome only when Host is set; a failure with no host leaves
      // just the log entry.
      if(!pubServiceFound)
      {
        ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Pubsub service not found", "XMPP", "Disco Events Handler"));
        if (_wildcatClient.Host != null)
        {
          // Failure is reported as XmppPubSubServiceNotFound, also when the exception path above
          // was taken.
          _wildcatClient.Host.OnConnected(false, ApplicationExceptionType.XmppPubSubServiceNotFound);
        }
      }
      else
      {
        ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Pubsub service found, xmpp client connected", "XMPP", "Disco Events Handler"));
        if (_wildcatClient.Host != null)
        {
          _wildcatClient.Host.OnConnected(true, ApplicationExceptionType.None);
        }
        else
        {
          ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Xmpp client connected but no callback found", "XMPP", "Disco Events Handler"));
        }
      }
    }

    /// <summary>
    /// Announces availability with an explicit from attribute holding the ClientJid string.
    /// </summary>
    private void SendEmptyPresence()
    {      
      Presence presence = new Presence(PresenceType.Available);
      presence.SetAttribute(PRESENCE_FROM_ATTRIBUTE, _wildcatClient.ClientJid.ToString());
      
      // With no XMPPClient the presence is built but not sent.
      if(_wildcatClient.XMPPClient != null)
      {
        _wildcatClient.XMPPClient.Send(presence);
      }
      
    }  

    /// <summary>
    /// Reads the node name with no null check and lets IsAccount choose between the account and map
    /// node settings.
    /// </summary>
    internal void OnDiscoInfoError(object sender, DiscoIqEventArgs e)
    {
      string entityGuid = e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE);
      if(_wildcatClient.AccountsManager.IsAccount(entityGuid))
      {
        ConfigureAccountNode(e);
      }
      else
      {
        ConfigureMapNode(e);
      }
    }

    /// <summary>
    /// Builds and sends a create-node request only for an error reply with code 404; other error
    /// codes are logged, and non-error replies do nothing.
    /// </summary>
    private void ConfigureMapNode(DiscoIqEventArgs e)
    {
      if (e.Iq.Type == IqType.Error)
      {
        string mapGuid = e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE);
        // Only a null map name is excluded here, so an empty one passes the test.
        if ((e.Iq.Error.GetAttribute(IQ_CODE_ATTRIBUTE) == IQ_NOT_FOUND_ERROR_CODE) && (mapGuid != null))
        {
          ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Adding pubsub node for map: " + mapGuid, "XMPP", "Disco Events Handler"));

          // Map node form: items are persisted (1), payloads aren't delivered (0), and only
          // subscribers may publish.
          Configure configure = new Configure();
          Data data = new Data(FormType.Submit);
          Field pubsubtypeField = new Field(PUBSUB_FIELD_TYPE, "", FieldType.TextSingle);
          pubsubtypeField.AddValue(PUBSUB_FIELD_TYPE_VALUE);
          data.Add(pubsubtypeField);

          Field pubsubtitleField = new Field(PUBSUB_FIELD_TITLE, "", FieldType.TextSingle);
          pubsubtitleField.AddValue(PUBSUB_FIELD_TITLE_VALUE);
          data.Add(pubsubtitleField);

          Field pubsubmaxpayloadsizeField = new Field(PUBSUB_FIELD_MAXPAYLOADSIZE, "", FieldType.TextSingle);
          // The value "-1" is used for both max payload size and max items.
          pubsubmaxpayloadsizeField.AddValue("-1");
          data.Add(pubsubmaxpayloadsizeField);

          Field pubsubdeliverpayloadsField = new Field(PUBSUB_FIELD_DELIVERPAYLOADS, "", FieldType.Boolean);
          pubsubdeliverpayloadsField.AddValue("0");
          data.Add(pubsubdeliverpayloadsField);

          Field pubsubpersistitemsField = new Field(PUBSUB_FIELD_PRESISTITEMS, "", FieldType.Boolean);
          pubsubpersistitemsField.AddValue("1");
          data.Add(pubsubpersistitemsField);

          Field pubsubmaxitemsField = new Field(PUBSUB_FIELD_MAXITEMS, "", FieldType.TextSingle);
          pubsubmaxitemsField.AddValue("-1");
          data.Add(pubsubmaxitemsField);

          Field pubsubaccessmodelField = new Field(PUBSUB_FIELD_ACCESSMODEL, "", FieldType.ListSingle);
          pubsubaccessmodelField.AddValue(PUBSUB_FIELD_ACCESSMODEL_VALUE);
          data.Add(pubsubaccessmodelField);

          Field pubsubrostergroupsallowedField = new Field(PUBSUB_FIELD_ROSTERGROUPSALLOWED, "", FieldType.ListMulti);
          // The allowed roster group is the account reference id that SessionsManager holds for
          // this map, so roster access follows that group.
          pubsubrostergroupsallowedField.AddValue(_wildcatClient.SessionsManager.GetAccountRefIdForMap(mapGuid));
          data.Add(pubsubrostergroupsallowedField);

          Field pubsubpublishmodelField = new Field(PUBSUB_FIELD_PUBLISHMODEL, "", FieldType.ListSingle);
          pubsubpublishmodelField.AddValue(PUBSUB_FIELD_PUBLISHMODEL_VALUE);
          data.Add(pubsubpublishmodelField);

          Field pubsubsendlastpublisheditemField = new Field(PUBSUB_FIELD_SENDLASTPUBLISHEDITEM, "", FieldType.ListSingle);
          pubsubsendlastpublisheditemField.AddValue(PUBSUB_FIELD_SENDLASTPUBLISHEDITEM_VALUE);
          data.Add(pubsubsendlastpublisheditemField);

          Field pubsubsenditemsubscribeField = new Field(PUBSUB_FIELD_SENDITEMSUBSCRIBE, "", FieldType.Boolean);
          pubsubsenditemsubscribeField.AddValue("0");
          data.Add(pubsubsenditemsubscribeField);

          Field pubsubnotifysubField = new Field(PUBSUB_FIELD_NOTIFY_SUB, "", FieldType.Boolean);
          pubsubnotifysubField.AddValue("1");
          data.Add(pubsubnotifysubField);

          Field pubsubnotifydeleteField = new Field(PUBSUB_FIELD_NOTIFYDELETE, "", FieldType.Boolean);
          pubsubnotifydeleteField.AddValue("1");
          data.Add(pubsubnotifydeleteField);

          Field pubsubnotifyretractField = new Field(PUBSUB_FIELD_NOTIFYRETRACT, "", FieldType.Boolean);
          pubsubnotifyretractField.AddValue("0");
          data.Add(pubsubnotifyretractField);

          Field pubsubitemreplyField = new Field(PUBSUB_FIELD_ITEMREPLY, "", FieldType.ListSingle);
          pubsubitemreplyField.AddValue(PUBSUB_FIELD_ITEMREPLY_VALUE);
          data.Add(pubsubitemreplyField);

          configure.Add(data);
          // The stanza is built by PubSubManager but sent below through IqFilter so that the reply
          // goes to OnCreateMapNode.
          Iq createNodeIq = _wildcatClient.PubSubManager.CreateNodeStanza(_wildcatClient.PubSubServiceJid, mapGuid, configure);

          // A missing id attribute becomes empty, so no id-to-map entry is recorded, though the
          // reply callback is still set.
          string commandId = createNodeIq.GetAttribute(IQ_ID_ATTRIBUTE) ?? string.Empty;
          if (commandId != string.Empty)
            _wildcatClient.XMPPAsynchronousCommandsManager.SetCommandForMap(commandId, mapGuid);
          // The create request goes to the PubSubServiceJid found during items discovery.
          _wildcatClient.XMPPClient.IqFilter.SendIq(createNodeIq, _wildcatClient.PubSubEventHandler.OnCreateMapNode);
        }
        else
        {
          ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Disco info error event", "XMPP", "Disco Events Handler"));
        }
      }
    }

    /// <summary>
    /// Account node form, unlike the map one: its own type and title, payloads delivered (1), items
    /// not persisted (0), open publishing, and the account guid itself as the allowed roster group.
    /// </summary>
    private void ConfigureAccountNode(DiscoIqEventArgs e)
    {
      if (e.Iq.Type == IqType.Error)
      {
        string accountGuid = e.Info.GetAttribute(IQ_INFO_NODE_ATTRIBUTE);
        // Needs a 404 and a node name that is neither null nor empty; anything else that is an
        // error is only logged.
        if ((e.Iq.Error.GetAttribute(IQ_CODE_ATTRIBUTE) == IQ_NOT_FOUND_ERROR_CODE) && (accountGuid != null) && (accountGuid != string.Empty))
        {
          ClientLogManager.LogWriter.Log(LogLevel.Information, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Information, "Adding pubsub node for map: " + accountGuid, "XMPP", "Disco Events Handler"));

          Configure configure = new Configure();
          Data data = new Data(FormType.Submit);
          Field pubsubtypeField = new Field(PUBSUB_FIELD_TYPE, "", FieldType.TextSingle);
          pubsubtypeField.AddValue(ACCOUNT_TYPE);
          data.Add(pubsubtypeField);

          Field pubsubtitleField = new Field(PUBSUB_FIELD_TITLE, "", FieldType.TextSingle);
          pubsubtitleField.AddValue(ACCOUNT_TITLE);
          data.Add(pubsubtitleField);

          Field pubsubdeliverpayloadsField = new Field(PUBSUB_FIELD_DELIVERPAYLOADS, "", FieldType.Boolean);
          pubsubdeliverpayloadsField.AddValue("1");
          data.Add(pubsubdeliverpayloadsField);

          Field pubsubmaxpayloadsizeField = new Field(PUBSUB_FIELD_MAXPAYLOADSIZE, "", FieldType.TextSingle);
          pubsubmaxpayloadsizeField.AddValue("-1");
          data.Add(pubsubmaxpayloadsizeField);

          Field pubsubpersistitemsField = new Field(PUBSUB_FIELD_PRESISTITEMS, "", FieldType.Boolean);
          pubsubpersistitemsField.AddValue("0");
          data.Add(pubsubpersistitemsField);

          Field pubsubmaxitemsField = new Field(PUBSUB_FIELD_MAXITEMS, "", FieldType.TextSingle);
          pubsubmaxitemsField.AddValue("-1");
          data.Add(pubsubmaxitemsField);

          Field pubsubaccessmodelField = new Field(PUBSUB_FIELD_ACCESSMODEL, "", FieldType.ListSingle);
          pubsubaccessmodelField.AddValue(PUBSUB_FIELD_ACCESSMODEL_VALUE);
          data.Add(pubsubaccessmodelField);

          Field pubsubrostergroupsallowedField = new Field(PUBSUB_FIELD_ROSTERGROUPSALLOWED, "", FieldType.ListMulti);
          pubsubrostergroupsallowedField.AddValue(accountGuid);
          data.Add(pubsubrostergroupsallowedField);

          Field pubsubpublishmodelField = new Field(PUBSUB_FIELD_PUBLISHMODEL, "", FieldType.ListSingle);
          // With the open model any entity may publish, where map nodes allow only subscribers.
          pubsubpublishmodelField.AddValue(PUBSUB_FIELD_PUBLISHMODEL_OPEN);
          data.Add(pubsubpublishmodelField);

          Field pubsubsendlastpublisheditemField = new Field(PUBSUB_FIELD_SENDLASTPUBLISHEDITEM, "", FieldType.ListSingle);
          pubsubsendlastpublisheditemField.AddValue(PUBSUB_FIELD_SENDLASTPUBLISHEDITEM_VALUE);
          data.Add(pubsubsendlastpublisheditemField);

          Field pubsubsenditemsubscribeField = new Field(PUBSUB_FIELD_SENDITEMSUBSCRIBE, "", FieldType.Boolean);
          pubsubsenditemsubscribeField.AddValue("0");
          data.Add(pubsubsenditemsubscribeField);

          Field pubsubnotifysubField = new Field(PUBSUB_FIELD_NOTIFY_SUB, "", FieldType.Boolean);
          pubsubnotifysubField.AddValue("1");
          data.Add(pubsubnotifysubField);

          Field pubsubnotifydeleteField = new Field(PUBSUB_FIELD_NOTIFYDELETE, "", FieldType.Boolean);
          pubsubnotifydeleteField.AddValue("1");
          data.Add(pubsubnotifydeleteField);

          Field pubsubnotifyretractField = new Field(PUBSUB_FIELD_NOTIFYRETRACT, "", FieldType.Boolean);
          pubsubnotifyretractField.AddValue("0");
          data.Add(pubsubnotifyretractField);

          Field pubsubitemreplyField = new Field(PUBSUB_FIELD_ITEMREPLY, "", FieldType.ListSingle);
          pubsubitemreplyField.AddValue(PUBSUB_FIELD_ITEMREPLY_VALUE);
          data.Add(pubsubitemreplyField);

          configure.Add(data);
          // Built against the same PubSubServiceJid as map nodes, with the account guid as node
          // name.
          Iq createNodeIq = _wildcatClient.PubSubManager.CreateNodeStanza(_wildcatClient.PubSubServiceJid, accountGuid, configure);

          string commandId = createNodeIq.GetAttribute(IQ_ID_ATTRIBUTE) ?? string.Empty;
          if (commandId != string.Empty)
            _wildcatClient.XMPPAsynchronousCommandsManager.SetCommandForMap(commandId, accountGuid);
          // Replies to account node creation go to OnCreateAccountNode.
          _wildcatClient.XMPPClient.IqFilter.SendIq(createNodeIq, _wildcatClient.PubSubEventHandler.OnCreateAccountNode);
        }
        else
        {
          ClientLogManager.LogWriter.Log(LogLevel.Error, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Error, "Disco info error event", "XMPP", "Disco Events Handler"));
        }
      }
    }
  
    #endregion    
  }
}
