/*
 * Builds the submit-type data form used to configure a new pub/sub node, either an account node or
 * a map session node. CreateConfigure makes a fresh instance, Create appends each field to the
 * form, and the form is then attached to the Configure element. Account nodes deliver payloads, do
 * not persist items and use an open publish model. Map nodes persist items, do not deliver
 * payloads and allow only subscribers to publish. Both use roster access limited to the group
 * named by the account guid.
 */
using Matrix.Xmpp.PubSub;
using Matrix.Xmpp.XData;
using System;

namespace Elnerex.Wildcat.AceClient.Xmpp.Core
{
	/// <summary>
	/// Helper types and functions to convert xml pub/sub configuration form to XmppElement
	/// </summary>
	internal class PubSubNodeConfiguration
	{

		#region Data Members

		private readonly Configure _newNodeConfiguration = new Configure();
		private readonly Data _configurationForm = new Data(FormType.Submit);
		#endregion

		#region Constructors

		/// <summary>
		/// The constructor is private because Create appends to instance fields, so reusing an
		/// instance would add every field twice; CreateConfigure uses each instance once.
		/// </summary>
		private PubSubNodeConfiguration()
		{
		}

		#endregion

		#region Public Methods

		public static Configure CreateConfigure(string accountGuid, bool isAccountNode)
		{
			var configure = new PubSubNodeConfiguration();
			return configure.Create(accountGuid, isAccountNode);
		}

		#endregion

		#region Private Methods

		private Configure Create(string accountGuid, bool isAccountNode)
		{
			AddField("type", FieldType.TextSingle, isAccountNode ? "http://jabber.org/protocol/xhtml-im" : "http://schemas.elnerex.com/Denali/Model/2005");
			AddField("title", FieldType.TextSingle, isAccountNode ? "Application Messages and Events" : "ACE Session");
			AddField("deliver_payloads", FieldType.Boolean, isAccountNode ? "1" : "0");
			AddField("max_payload_size", FieldType.TextSingle, "-1");
			AddField("persist_items", FieldType.Boolean, isAccountNode ? "0" : "1");
			AddField("max_items", FieldType.TextSingle, "-1");
			AddField("access_model", FieldType.ListSingle, "roster");
			AddField("roster_groups_allowed", FieldType.ListMulti, accountGuid);
			AddField("publish_model", FieldType.ListSingle, isAccountNode ? "open" : "subscribers");
			AddField("send_last_published_item", FieldType.ListSingle, "never");
			AddField("send_item_subscribe", FieldType.Boolean, "0");
			AddField("notify_sub", FieldType.Boolean, "1");
			AddField("notify_delete", FieldType.Boolean, "1");
			AddField("notify_retract", FieldType.Boolean, "0");
			AddField("itemreply", FieldType.ListSingle, "publisher");
			_newNodeConfiguration.Add(_configurationForm);
			return _newNodeConfiguration;
		}

		/// <summary>
		/// The name gets a "pubsub#" prefix, for example "title" becomes "pubsub#title". Each field
		/// has an empty label and exactly one value.
		/// </summary>
		private void AddField(string var, FieldType type, string fieldValue)
		{
			Field field = new Field(string.Format("pubsub#{0}", var), string.Empty, type);
			field.AddValue(fieldValue);
			_configurationForm.Add(field);
		}
		#endregion
	}
}
