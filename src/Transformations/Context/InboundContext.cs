/*
 * Runs the inbound side of an XSLT transformation of an XML delta: the stylesheet calls these
 * public methods to read and change the channel's model (DataModel) as it builds the new document.
 * Most methods take object ids as base64 GUID strings, turn them into Guids, look the object up in
 * the model and return strings or booleans that XSLT can use. The class keeps state across calls
 * within one transformation: the revert flag from SetRevertHappened, which
 * ShouldProcessTransaction reads later, and the connection fields filled by
 * CacheConnectionInfoPlease, which the CurrentRelationshipId, NewConnectedObjectId,
 * CurrentConnectedObjectId and CurrentConnectionIndex getters read back. The transaction id, user
 * id and current-user flag are fixed at construction.
 */
#region using statements

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using Elnerex.IO.Log;
using Wildcat.AceClient;
using Elnerex.Wildcat.AceClient.Transformations.Xml;

#endregion

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{
    /// <summary>
    /// Performs inbound agent functions on an XML delta and generates a new XML document using XSLT.
    /// </summary>
    public class InboundContext : Context
    {
        // True if the RevertLocked hook happened
        private bool _revertHappened;

        // True if the delta came from the current user
        private bool _cameFromCurrentUser;

        // Transaction ID of the delta coming in
        private string _transactionId = string.Empty;

        // User ID of the user who did the transaction
        private string _userId = string.Empty;

        // Relationship of the connection cached by CacheConnectionInfoPlease
        private string _cachedRelationshipBase64Guid = string.Empty;

        // Object the cached connection is connected to after CacheConnectionInfoPlease
        private string _cachedNewConnectedObjectBase64Guid = string.Empty;

        // Object the cached connection was connected to
        private string _cachedConnectedObjectBase64Guid = string.Empty;

        // Index of the cached connection within its relationship
        private string _cachedConnectionIndexString = string.Empty;
        
        #region Constructors

        /// <summary>
        /// Leaves the transaction id and user id empty and the current-user flag false, so
        /// TransactionId makes a new id on each call and UserId returns an empty string.
        /// </summary>
        internal InboundContext(TransformationChannel channel)
            : base(channel)
		{
		}

        /// <summary>
        /// Stores the identity of the incoming delta so the stylesheet can read it through
        /// TransactionId, UserId and IsCurrentUserDelta.
        /// </summary>
        internal InboundContext(TransformationChannel channel, string transactionId, string userId, bool cameFromCurrentUser)
            : base(channel)
        {
            _cameFromCurrentUser = cameFromCurrentUser;
            _transactionId = transactionId;
            _userId = userId;
        }

        #endregion

        #region XSLT Functions

        // If the xpath is interrogating a revert delta, set a variable along those lines.
        public bool SetRevertHappened(string happened)
        {
            // Plain substring tests on the evaluated XPath text, not XML parsing: the flag is set
            // only when the text holds both the revert URI and the base64 form of the channel's
            // own object id.
            if (happened.Contains(RevertUri))
            {
                // The channel's object id is encoded the same way as every other id in this class
                // (base64 of the Guid bytes), so a revert aimed at a different object does not
                // match.
                if (happened.Contains(Convert.ToBase64String(Channel.ObjectId.ToByteArray())))
                {
                    _revertHappened = true;
                    // The message is built inside a delegate handed to the log writer, not
                    // formatted here.
                    Elnerex.IO.Log.ClientLogManager.LogWriter.Log(
                        LogLevel.Debug,
                        LogCategoryHint.XSLT,
                        delegate()
                        {
                            return LogFormatter.LogWithDescription(
                                    LogLevel.Debug,
                                    "Revert happened",
                                    LogCategoryHint.XSLT,
                                    Channel.DocumentId + ": Revert happened");
                        }
                        );
                }
            }
            // Returns true whether or not a revert matched, so the stylesheet can call it inside a
            // test without changing the outcome. Nothing in this class clears the flag once it is
            // set.
            return true;
        }

        // True if the delta came from the current user.
        public bool IsCurrentUserDelta()
        {
            return _cameFromCurrentUser;
        }

        // Simple check (if this is a revert, do NOT save the result)
        public bool ShouldProcessTransaction()
        {
            // After any matching revert in this transformation, every later call returns false.
            if (_revertHappened)
                return false;

            return true;
        }

        /// <summary>
        /// Creates the object only when no object with this id is in the model yet. An existing
        /// object is left as it is and nothing is logged. The input id is returned so the
        /// stylesheet can write it straight out.
        /// </summary>
        public string InbindSimpleObject(string base64Guid, string parentBase64Guid,
            string containingProperty, string name)
        {
            // Convert.FromBase64String throws FormatException on text that is not base64, and the
            // Guid constructor throws when the decoded bytes are not exactly 16 long. The same
            // holds for every id conversion in this class.
            Guid objectId = new Guid(Convert.FromBase64String(base64Guid));
            if (DataModel.GetModelObject(objectId) == null)
            {
                // A null or empty parent stays Guid.Empty, so Model.NewModelObject creates a
                // parentless plain ModelObject and skips AddModelObject. A parent id that is not
                // in the model makes Model.NewModelObject throw KeyNotFoundException.
                Guid parentId = Guid.Empty;
                if (!String.IsNullOrEmpty(parentBase64Guid))
                    parentId = new Guid(Convert.FromBase64String(parentBase64Guid));
                DataModel.NewModelObject(
                    objectId,
                    parentId,
                    Channel.DocumentId,
                    XmlQNameFactory.GetXmlQualifiedName(containingProperty),
                    XmlQNameFactory.GetXmlQualifiedName(name)
                    );

                // Only reached when a new object was created.
                Elnerex.IO.Log.ClientLogManager.LogWriter.Log(
                    LogLevel.Debug,
                    LogCategoryHint.XSLT,
                    delegate()
                    {
                        string msg = string.Format(
                            "{4}: New {0} {1} added to parent {2} into {3}",
                            name,
                            base64Guid,
                            parentBase64Guid,
                            containingProperty,
                            Channel.DocumentId);
                        return LogFormatter.LogWithDescription(
                                LogLevel.Debug,
                                msg,
                                LogCategoryHint.XSLT,
                                msg);
                    }
                    );
            }
            return base64Guid;
        }

        /// <summary>
        /// Parentless overload: the object gets no containing property, and a new object's Weight
        /// is set to 0 right after creation. Because there is no parent, Model.NewModelObject
        /// always builds a plain ModelObject here, even for link types.
        /// </summary>
        public string InbindSimpleObject(string base64Guid,
            string name)
        {
            Guid objectId = new Guid(Convert.FromBase64String(base64Guid));
            if (DataModel.GetModelObject(objectId) == null)
            {
                DataModel.NewModelObject(
                    objectId,
                    Guid.Empty,
                    Channel.DocumentId,
                    null,
                    XmlQNameFactory.GetXmlQualifiedName(name)
                    );
                DataModel.GetModelObject(objectId).Weight = 0;
            }

            // Written on every call, including when the object already existed.
            Elnerex.IO.Log.ClientLogManager.LogWriter.Log(
                LogLevel.Debug,
                LogCategoryHint.XSLT,
                delegate()
                {
                    string msg = string.Format(
                        "{2}: New {0} {1} added",
                        name,
                        base64Guid,
                        Channel.DocumentId);
                    return LogFormatter.LogWithDescription(
                            LogLevel.Debug,
                            msg,
                            LogCategoryHint.XSLT,
                            msg);
                }
                );

            return base64Guid;
        }

        /// <summary>
        /// Only the hash is passed on to the channel. base64Guid and path are not read.
        /// </summary>
        public bool MarkHashUsed(string base64Guid, string hash, string path)
        {
            Channel.MarkHashUsed(hash);
            return true;
        }

        /// <summary>
        /// Hands out relationships one at a time. It returns the node of the first relationship in
        /// the model's list whose first two connections both have nodes, and removes that
        /// relationship from the list, so the next call moves on to the next ready one.
        /// </summary>
        public XPathNodeIterator NextRelationship()
        {
            foreach (ModelRelationship r in DataModel.Relationships)
            {
                if (r.Connections[0].Node != null && r.Connections[1].Node != null)
                {
                    // Removing inside the foreach does not disturb the loop, because the method
                    // returns before the enumerator advances. The object stays in the model's id
                    // lookup and is only dropped from the list.
                    DataModel.Relationships.Remove(r);
                    return r.Node;
                }
            }

            // Once no ready relationship is left, an empty node set is returned, which ends the
            // stylesheet's iteration.
            return Empty();
        }

        public XPathNodeIterator GetRelationshipConnectionAtIndex(string relationshipBase64Guid, string index)
        {
            Guid relId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            // The id must belong to a ModelRelationship. Any other model object makes the cast
            // throw, and index must parse as an int within the connection list.
            return ((ModelRelationship)DataModel.GetModelObject(relId)).Connections[Int32.Parse(index)].Node;
        }

        public string GetRelationshipEndpointAtIndex(string relationshipBase64Guid, string index)
        {
            Guid relId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            // Same lookup as GetRelationshipConnectionAtIndex, but returns the connected object's
            // id in base64 instead of the connection node.
            return Convert.ToBase64String(((ModelRelationship)DataModel.GetModelObject(relId)).Connections[Int32.Parse(index)].ObjectId.ToByteArray());
        }

        /// <summary>
        /// The weight argument is parsed and used as the connection index: weight "1" connects the
        /// topic as connection 1 of the relationship. The relationship is created on first use and
        /// reused afterwards (see Model.NewRelationship). Returns an empty string so nothing is
        /// written to the output.
        /// </summary>
        public string InbindRelationship(string topicBase64Guid, string relationshipBase64Guid,
            string weight, XPathNodeIterator relationshipNode, XPathNodeIterator connectionNode, bool saveNode)
        {
            // The "Connection" slot in this message shows the weight argument, which is the
            // connection index.
            ClientLogManager.LogWriter.Log(
                LogLevel.Debug,
                LogCategoryHint.XSLT,
                delegate()
                {
                    string msg = string.Format(
                        "{3}: Inbound Relationship {0}: Connection {1} to object {2}",
                        relationshipBase64Guid,
                        weight,
                        topicBase64Guid,
                        Channel.DocumentId);
                    return LogFormatter.LogWithDescription(
                            LogLevel.Debug,
                            msg,
                            LogCategoryHint.XSLT,
                            msg);
                }
                );


            Guid topicId = new Guid(Convert.FromBase64String(topicBase64Guid));
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));

            // With saveNode false, null is passed. A new relationship then has no node, and an
            // existing one keeps what it has, because Model.NewRelationship only fills a node that
            // is still null. A new relationship belongs to the channel's object, which must
            // already be in the model.
            DataModel.NewRelationship(relationshipId, Channel.DocumentId, saveNode ? relationshipNode : null);
            DataModel.ConnectRelationship(relationshipId,
                Int32.Parse(weight), topicId, connectionNode);

            return string.Empty;
        }

        // See if object with an id is a relationship connection
        public bool ObjectIsConnection(string base64Guid)
        {
            // The connection index found by the lookup is discarded. Only whether a relationship
            // id came back matters.
            int index = 0;
            return (GetRelationshipIdFromConnectionId(base64Guid, out index) != string.Empty);
        }

        // When Marshall.ExpandNode is called, the next getXXX call will be for a connection. 
        // This call allows us to know which connection (relationshipId and connection index)
        // and build the proper NewConnectObjectId path
        public string CacheConnectionInfoPlease(string connectionBase64Guid, string newOId)
        {
            // Must run before the CurrentRelationshipId, NewConnectedObjectId,
            // CurrentConnectedObjectId and CurrentConnectionIndex getters, which only return what
            // this call stored.
            int connectionIndex;
            string relationshipId = GetRelationshipIdFromConnectionId(connectionBase64Guid, out connectionIndex);
            Guid relGuid = new Guid(Convert.FromBase64String(relationshipId));
            // Using "as" means an id that is missing or not a relationship yields null. The cached
            // fields then keep the values from the previous successful call.
            ModelRelationship mr = DataModel.GetModelObject(relGuid) as ModelRelationship;
            if (mr != null)
            {
                // cache the info here so calls from NewConnectObjectId can be made
                _cachedRelationshipBase64Guid = Convert.ToBase64String(mr.Id.ToByteArray());
                _cachedConnectionIndexString = connectionIndex.ToString();
                // Read before any reconnection below, so CurrentConnectedObjectId reports the
                // endpoint the connection had before this call.
                _cachedConnectedObjectBase64Guid = Convert.ToBase64String(mr.Connections[connectionIndex].ObjectId.ToByteArray());
                
                // Example: if connection 0 pointed at object A and newOId is B, connection 0 is
                // moved to B, the current connected id stays A and the new connected id becomes B.
                // With no newOId, both read A.
                if (newOId != null && newOId.Length > 0)
                {
                    // if newOId is not nil, connect the relationship now
                    Guid newGuid = new Guid(Convert.FromBase64String(newOId));
                    mr.ConnectTo(newGuid, connectionIndex, null);
                    _cachedNewConnectedObjectBase64Guid = newOId;
                }
                else
                {
                    // otherwise as long as we're here, what is the oId connected to it now?
                    _cachedNewConnectedObjectBase64Guid = _cachedConnectedObjectBase64Guid;
                }
            }

            // Echoes the connection id so the stylesheet can output it.
            return connectionBase64Guid;
        }

        // See _cachedRelationshipBase64Guid
        public string CurrentRelationshipId()
        {
            // Empty until CacheConnectionInfoPlease has succeeded once in this context. After that
            // it holds the value from the latest successful call.
            return _cachedRelationshipBase64Guid;
        }

        // See _cachedNewConnectedObjectBase64Guid
        public string NewConnectedObjectId()
        {
            return _cachedNewConnectedObjectBase64Guid;
        }

        // See _cachedConnectedObjectBase64Guid
        public string CurrentConnectedObjectId()
        {
            return _cachedConnectedObjectBase64Guid;
        }

        // See _cachedConnectionIndexString
        public string CurrentConnectionIndex()
        {
            return _cachedConnectionIndexString;
        }

        /// <summary>
        /// A null or empty weight changes nothing. NilValue means "derive a weight" through
        /// MakeWeight. Any other text must parse as Int64, and an id that is not in the model is
        /// ignored on that path. Always returns true for use inside XSLT.
        /// </summary>
        public bool SetWeight(string base64Guid, string weight)
        {
            if (!String.IsNullOrEmpty(weight))
            {
                if (weight.Equals(NilValue))
                {
                    MakeWeight(base64Guid);
                }
                else
                {
                    Guid topicId = new Guid(Convert.FromBase64String(base64Guid));
                    ModelObject obj = DataModel.GetModelObject(topicId);
                    if (obj != null)
                    {
                        obj.Weight = Int64.Parse(weight);
                        if (obj.Siblings != null)
                        {
                            // Re-sorting keeps the sibling list ordered by weight, so a later
                            // GetIndexInProperty returns the position that matches the new weight.
                            // For example, setting weight 300 on the first of three siblings
                            // weighted 100 and 200 moves it to index 2.
                            obj.Siblings.Sort(ModelObject.Comparer);
                        }
                    }
                }
            }

            return true;
        }

        public bool MakeWeight(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject obj = DataModel.GetModelObject(topicId);
            if (obj.Siblings != null)
            {
                // Called with the current sibling count and that count plus one, for example 4 and
                // 5 when there are four siblings. An object with no sibling list keeps its weight.
                obj.WeightByPositionAndCount(obj.Siblings.Count, obj.Siblings.Count + 1);
            }
            return true;
        }

        // LinearIndex is the index of the object in the property in which it resides. This function does not regard properties nested within each other -- 
        // only immediate siblings.
        public string GetIndexInProperty(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // IndexOf gives -1 when the object is not in its own sibling list, so the result is
            // then "-1".
            return obj.Siblings.IndexOf(obj).ToString();
        }

        public bool InbindIndex(string base64Guid, string propertyName, string index)
        {
            // The "ContainingProperty" name is skipped and not passed to the object.
            if (propertyName != "ContainingProperty")
            {
                Guid topicId = new Guid(Convert.FromBase64String(base64Guid));
                DataModel.GetModelObject(topicId).InbindIndex(propertyName, index);
            }
            return true;
        }

        /// <summary>
        /// For "index in view" for MapViewGroup
        /// </summary>
        public string GetRawIndex(string index)
        {
            // Keeps the text before the first "@": "3@u1" becomes "3". An index without "@", as
            // well as null or empty, is returned unchanged.
            if (!string.IsNullOrEmpty(index) && index.Contains("@"))
                return index.Substring(0, index.IndexOf("@"));
            return index;
        }

        /// <summary>
        /// Returns the part of a property index after the "@" sign, or an empty
        /// string if the index has none.
        /// </summary>
        public string GetUserIdFromIndex(string index)
        {
            if (!string.IsNullOrEmpty(index) && index.Contains("@"))
                return index.Substring(index.IndexOf("@") + 1); // next slot after "@" character
            return string.Empty;
        }

        /// <summary>
        /// For ViewBookmark/@MapView
        /// </summary>
        public string GetObjectName(string base64Guid)
        {
            // Unlike InbindSimpleObject, the id passes through GuidFromId before decoding. The
            // object must already exist, because its name is read without a null check.
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.GetObjectName().Name;
        }

        public bool ParentIdMatches(string base64Guid, string parentBase64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            // A NilValue parent always matches, and it is checked before the parent id is decoded.
            // The object id above is decoded first, so it must be valid even then.
            if (parentBase64Guid == NilValue)
            {
                return true;
            }

            Guid parentId = new Guid(Convert.FromBase64String(parentBase64Guid));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // A missing object or an object without a parent gives false rather than an exception.
            if (obj != null && obj.Parent != null)
            {
                return (obj.Parent.Id == parentId);
            }
            return false;
        }

        /// <summary>
        /// Returns the object name unchanged.
        /// </summary>
        public string GetObjectApTypeFromName(string objectName)
        {
            return objectName;
        }

        public string GetObjectApNameFromName(string objectName)
        {
            if (!String.IsNullOrEmpty(objectName))
            {
                // Both marker kinds map to the single "IconMarker" name. The comparisons are exact
                // and case-sensitive, and any other name, including null or empty, passes through.
                if (objectName.Equals("StockIconMarker") || objectName.Equals("CustomIconMarker"))
                {
                    return "IconMarker";
                }
            }
            return objectName;
        }

        /// <summary>
        /// Returns the element name unchanged.
        /// </summary>
        public string GetElementApTypeFromName(string elementName)
        {
            return elementName;
        }

        public string GetElementApTypeByPath(string base64Guid, string path, string propertyName)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // Falls back to the given propertyName when the object has no type for this path. The
            // object itself must exist.
            XmlQualifiedName prop = obj.GetApTypeByPath(path);
            if (prop != null)
            {
                return prop.Name;
            }
            return propertyName;
        }

        public string GetElementApNameFromName(string elementName)
        {
            if (!String.IsNullOrEmpty(elementName))
            {
                // "StockIcon" and "CustomIcon" become "Icon", and "Data" becomes "Base64". The
                // matching is case-sensitive, and all other names pass through unchanged.
                if (elementName.Equals("StockIcon") || elementName.Equals("CustomIcon"))
                {
                    return "Icon";
                }
                else if (elementName.Equals("Data"))
                {
                    return "Base64";
                }
            }
            return elementName;
        }

        // Used in XSLT transformation to make sure we never delete an object
        // that is not contained by the current object.
        public bool IsContainedObject(string base64Guid, string path, string objectName)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            // This lookup and the similar ones in the methods below have no null check, so the id
            // must name an object that is already in the model.
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.IsContainedObject(path, XmlQNameFactory.GetXmlQualifiedName(objectName));
        }

        // Used in XSLT transformation to know which properties of a type are collections vs. single objects.
        public bool IsSingleObjectProperty(string base64Guid, string path)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.IsSingleObjectProperty(path);
        }

        // Used by AgentState when persisting delta properties.
        public bool IsDenaliOnlyProperty(string base64Guid, string path)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.IsDenaliOnlyProperty(path);
        }

        // Used in XSLT transformation to detect typed objects
        public bool IsTypedObject(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.IsTyped();
        }

        public bool IsTypedElement(string elementName)
        {
            // Decided from the element name alone, with no model lookup.
            return ModelObject.IsTypedElement(XmlQNameFactory.GetXmlQualifiedName(elementName));
        }

        public bool Exists(string base64Guid, string path)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            return obj.Exists(path);
        }

        public string FirstObjectObjects(string base64Guid, string path)
        {
            // Convenience overload with no existing containers.
            return FirstObjectObjects(base64Guid, path, null);
        }

        public string FirstObjectObjects(string base64Guid, string path, XPathNodeIterator existingObjectContainers)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // Starts a walk over the object's object-holding properties. NextObjectObjects takes
            // no path, so it continues from wherever the object's own position was left by this
            // call. An empty string marks that no property was found.
            XmlQualifiedName prop = obj.FirstObjectObjectsProperty(path, existingObjectContainers);
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        public string NextObjectObjects(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // Returns an empty string once the walk is finished, which the stylesheet uses to stop
            // looping.
            XmlQualifiedName prop = obj.NextObjectObjectsProperty();
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        public string FirstValue(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // FirstValue and NextValue work the same way as the ObjectObjects pair, but over value
            // properties: call First before Next for the same object.
            XmlQualifiedName prop = obj.FirstValueProperty();
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        public string NextValue(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            XmlQualifiedName prop = obj.NextValueProperty();
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        /// <summary>
        /// FirstGroup and NextGroup walk group properties in the same First-then-Next manner, and
        /// the position they set is what GetGroupIndex reads.
        /// </summary>
        public string FirstGroup(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            XmlQualifiedName prop = obj.FirstGroupProperty();
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        public string NextGroup(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            XmlQualifiedName prop = obj.NextGroupProperty();
            if (prop != null)
            {
                return prop.Name;
            }
            return string.Empty;
        }

        public string GetGroupIndex(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            string groupIndex = obj.GetCurrentGroupIndex();
            // A null or empty group index both become "0".
            if (String.IsNullOrEmpty(groupIndex))
            {
                groupIndex = 0.ToString();
            }
            return groupIndex;
        }

        public string GetViewIndexForMapViewGroup(string base64Guid)
        {
            string currentGroupIndex = GetGroupIndex(base64Guid);

            // Only a group index of exactly three "_" parts is split: "2_5_1" gives view "2".
            // Anything else, such as "7" or "1_2", is returned whole by all three MapViewGroup
            // getters.
            string[] currentGroupIndexSplit = currentGroupIndex.Split(new char[] { '_' });
            if (currentGroupIndexSplit.Length == 3)
            {
                return currentGroupIndexSplit[0];
            }
            else
            {
                return currentGroupIndex;
            }
        }

        public string GetRowIndexForMapViewGroup(string base64Guid)
        {
            string currentGroupIndex = GetGroupIndex(base64Guid);

            string[] currentGroupIndexSplit = currentGroupIndex.Split(new char[] { '_' });
            if (currentGroupIndexSplit.Length == 3)
            {
                // Middle part: "2_5_1" gives row "5".
                return currentGroupIndexSplit[1];
            }
            else
            {
                return currentGroupIndex;
            }
        }

        public string GetColumnIndexForMapViewGroup(string base64Guid)
        {
            string currentGroupIndex = GetGroupIndex(base64Guid);

            string[] currentGroupIndexSplit = currentGroupIndex.Split(new char[] { '_' });
            if (currentGroupIndexSplit.Length == 3)
            {
                // Last part: "2_5_1" gives column "1".
                return currentGroupIndexSplit[2];
            }
            else
            {
                return currentGroupIndex;
            }
        }

        public string GetViewIndexForMapViewGroup(string base64Guid, string index)
        {
            // These overloads ignore the object id and split the given index on "-" instead:
            // "2-5-1" gives view "2", row "5" and column "1". The row and column versions throw
            // IndexOutOfRangeException when the index has too few parts.
            return index.Split(new char[] { '-' })[0];
        }

        public string GetRowIndexForMapViewGroup(string base64Guid, string index)
        {
            return index.Split(new char[] { '-' })[1];
        }

        public string GetColumnIndexForMapViewGroup(string base64Guid, string index)
        {
            return index.Split(new char[] { '-' })[2];
        }

        public string GetValueIndex(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            string valueIndex = obj.GetCurrentValueIndex();
            // Unlike GetGroupIndex, only null becomes "0". An empty value index is returned as it
            // is.
            if (valueIndex == null)
            {
                valueIndex = 0.ToString();
            }
            return valueIndex;
        }

        public string GetValueIndexPath(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            // A missing path is returned as an empty string, never null.
            return obj.GetCurrentValueIndexPath() ?? string.Empty;
        }

        public string GetSchemaPathFromValueIndexPath(string base64Guid)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            string valueIndexPath = obj.GetCurrentValueIndexPath() ?? string.Empty;
            // A null path is turned into an empty string before conversion, and the object must
            // have a current value name.
            return ModelObject.IndexPathToSchemaPath(valueIndexPath, obj.GetCurrentValueName().Name);
        }

        public string GetSchemaPathFromIndexPath(string indexPath, string elementName)
        {
            // Static conversion with no model lookup.
            return ModelObject.IndexPathToSchemaPath(indexPath, elementName);
        }

        public string GetContainingProperty(string base64Guid, string objectName)
        {
            // A null or empty id returns an empty string without any lookup.
            if (!String.IsNullOrEmpty(base64Guid))
            {
                Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
                ModelObject obj = DataModel.GetModelObject(topicId);
                // Marker names are first mapped through GetObjectApNameFromName, so
                // "StockIconMarker" is searched as "IconMarker".
                string property = GetObjectApNameFromName(objectName);
                XmlQualifiedName containingProp = obj.FindContainingProperty(XmlQNameFactory.GetXmlQualifiedName(property));
                if (containingProp != null)
                {
                    return containingProp.Name;

                }
            }
            return string.Empty;
        }

        public string SchemaPathToIndexPath(string schemaPath)
        {
            return ModelObject.SchemaPathToIndexPath(schemaPath);
        }

        public string GetContainingPropertySchemaPath(string base64Guid, string objectName)
        {
            Guid topicId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            ModelObject obj = DataModel.GetModelObject(topicId);
            string property = GetObjectApNameFromName(objectName);
            // Uses the same name mapping as GetContainingProperty, but returns a path rather than
            // a single property name.
            return obj.FindContainingPropertyPath(XmlQNameFactory.GetXmlQualifiedName(property));
        }

        public string InbindDelta()
        {
            // Each call produces a different id.
            return NewGuid();
        }

        public string TransactionId()
        {
            // Without a stored transaction id, every call makes a fresh id, so two calls in one
            // transformation return different values.
            if (String.IsNullOrEmpty(_transactionId))
                return InbindDelta();
            return _transactionId;
        }

        public string UserId()
        {
            return _userId;
        }

        /// <summary>
        /// Allow the transformation to ask if we have a local cached copy of
        /// the the hash id, based on the Cache Host binaries.
        /// </summary>
        /// <param name="hash">hash as base64 to look for local</param>
        public bool BinaryExists(string hash)
        {
            // The check short-circuits: with no cache host, the result is false and HasBinary is
            // not called.
            return ( (Channel.CacheHost != null)
                     && Channel.CacheHost.HasBinary(hash));
        }

        /// <summary>
        /// This function takes a hash and, assuming it is available from the cache host
        /// store, will return the cached file path.  If the file is not available
        /// from Cache Host, then it will return <see cref="F:System.String.Empty"/>.
        /// </summary>
        /// <param name="base64Guid">base64Guid used for message logging</param>
        /// <param name="hash">hash from which to make local file path</param>
        /// <returns>String path to file, or
        /// <see cref="F:System.String.Empty"/> if file not found in Cache Host.</returns>
        public string GetExternalBinaryLocation(string base64Guid, string hash)
        {
            string filePath = string.Empty;
            // Stays empty when there is no cache host or the hash is not in it. base64Guid is not
            // read.
            if ((Channel.CacheHost != null)
                && Channel.CacheHost.HasBinary(hash))
            {
                filePath = CacheHost.BinaryPath(hash);
            }
            return filePath;
        }

        #endregion

        /// <summary>
        /// Matched only as a substring of the text passed to SetRevertHappened.
        /// </summary>
        private static string RevertUri = "urn:elnerex:Revert";

        /// <summary>
        /// True if the RevertLocked hook happened
        /// </summary>
        public bool RevertHappened
        {
            // Read-only view of the same flag that ShouldProcessTransaction checks.
            get { return _revertHappened; }
        }
    }

}
