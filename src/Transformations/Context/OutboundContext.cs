using System;
using System.Collections.Generic;
using System.Xml.Xsl;
using System.Xml.XPath;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Transformations;
using Elnerex.Wildcat.AceClient.Transformations.Xml;

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{
    /// <summary>
    /// This object implements methods to be called within the stylesheet.
    /// 
    /// It is required to explain and implement every stylesheet process that is needed by the OutboundTransformation.
    /// </summary>
    public class OutboundContext : Context
    {
        // virtual_indexes is a cache of mappings from elementPath to the last-assigned virtual index
        private Dictionary<Guid, Dictionary<string, int>> _virtualIndexes = new Dictionary<Guid, Dictionary<string, int>>();

        #region protected methods

        /// <summary>
        /// Internal constructor - outbound transformation context can only be 
        /// created from within a OutboundChannel.
        /// </summary>
        /// <param name="channel">channel creating the context.</param>
        /// <param name="isInitializingModel">indicates whether the context is to construct the model beginning at the root of 
        /// the object graph or from within an existing object graph (used to indicate whether to ignore Unique Indexes).</param>
        internal OutboundContext(TransformationChannel channel, bool isInitializingModel)
            : base(channel, isInitializingModel)
        {
        }

        #endregion


        #region The following methods are accessed directly by the XSLT.
        /// <summary>
        /// Methods in this region are called from XSLT, so ids arrive as Base64 of Guid.ToByteArray
        /// and results are strings, booleans or numbers. A connection id is
        /// "&lt;relationship&gt;#&lt;index&gt;", e.g. "x==" and "1" give "x==#1".
        /// </summary>
        public String MakeConnectionId(String relationshipBase64Guid, String connectionIndex)
        {
            // Parsed only to reject a non-numeric index with FormatException; the value is
            // discarded.
            Int32.Parse(connectionIndex);

            return relationshipBase64Guid + "#" + connectionIndex;
        }

        public String NewRelationship(String base64Guid)
        {
            return this.NewRelationship(base64Guid, null);
        }

        /// <summary>
        /// Declare the existence of a model relationship with this guid.
        /// 
        /// The model will contain an object of this type.  Whether
        /// or not it will be serialized depends on whether the
        /// transformation calls MarkRelationshipPrinted for this GUID or not.
        /// 
        /// This has no effect if a model object with the same guid already exists.
        /// </summary>
        /// <param name="base64Guid">64-bit encoded GUID of the relationship object from the stream</param>
        public String NewRelationship(String base64Guid, XPathNodeIterator relationshipNode)
        {
            // The Base64 text must decode to exactly 16 bytes, or the Guid constructor throws
            // ArgumentException.
            Guid relationshipGuid = new Guid(Convert.FromBase64String(base64Guid));
            DataModel.NewRelationship(relationshipGuid, Channel.DocumentId, relationshipNode);

            return base64Guid;
        }

        /// <summary>
        /// Moves one endpoint of an existing relationship to another object.
        /// </summary>
        public String ReconnectRelationship(String base64Guid, String connectionIndex, String objectBase64Guid)
        {
            Guid relationshipGuid = new Guid(Convert.FromBase64String(base64Guid));
            Guid connectedObjectGuid = new Guid(Convert.FromBase64String(objectBase64Guid));
            int index = Int32.Parse(connectionIndex);

            ModelRelationship relationship = DataModel.GetModelObject(relationshipGuid) as ModelRelationship;
            ModelObject connectedObject = DataModel.GetModelObject(connectedObjectGuid);
            // Read the old endpoint before ConnectTo overwrites the slot; an index outside 0..1
            // throws here.
            ModelObject originalConnectedObject = relationship != null ? DataModel.GetModelObject(relationship.Connections[index].ObjectId) : null;

            if (relationship != null)
            {

                // remove relationship from original connection
                if (originalConnectedObject != null)
                {
                    // Detach from the old endpoint first so it no longer lists the relationship.
                    originalConnectedObject.RemoveChild(relationship);
                }

                // add relationship to new connection
                connectedObject.AddRelationship(relationship);
                // The cached node is cleared because no node for the new endpoint is available
                // here.
                relationship.ConnectTo(connectedObjectGuid, index, null);
            }
            else
            {
                throw new InvalidOperationException("ReconnectRelationship failed: couldn't find relationship.");
            }

            return objectBase64Guid;
        }

        /// <summary>
        /// Declares a dependency between an about-to-be-outbound-transformed object and a relationship to that object.
        /// </summary>
        /// <param name="base64Guid">identifies the model relationship.</param>
        /// <param name="connectionIndex">identifies the endpoint - start (0) or end (1)</param>
        /// <param name="objectBase64Guid">identifies the connection</param>
        /// <remarks>This function is needed by the OutboundBase stylesheet.</remarks>
        /// <returns>conection node id</returns>
        public String ConnectRelationship(String base64Guid, String connectionIndex, String objectBase64Guid)
        {
            Guid relationshipGuid = new Guid(Convert.FromBase64String(base64Guid));
            Guid connectedObjectGuid = new Guid(Convert.FromBase64String(objectBase64Guid));
            int index = Int32.Parse(connectionIndex);

            DataModel.ConnectRelationship(relationshipGuid, index, connectedObjectGuid);

            ClientLogManager.LogWriter.Log(LogLevel.XSLTInfo, "XSLT",
                delegate
                {
                    string msg = string.Format("{3}: Connect relationship {0}[{1}] to {2}", base64Guid, connectionIndex, objectBase64Guid, Channel.DocumentId);
                    return LogFormatter.LogWithDescription(LogLevel.XSLTInfo, msg, "XSLT", msg);
                });

            // The result is the connection id, so the stylesheet can use it directly as the node
            // id.
            return MakeConnectionId(base64Guid, connectionIndex);
        }

        public String GetNextRelationshipId(String base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject model = DataModel.GetModelObject(id);

            Guid nextId = model.GetNextRelationshipId();
            string next = Convert.ToBase64String(nextId.ToByteArray());

            // Guid.Empty from the model comes back as an empty string, which XPath treats as
            // false.
            if (nextId != Guid.Empty)
                return next;
            else
                return String.Empty;
        }

        public String GetConnectionId(String base64Guid, String relationshipBase64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            ModelRelationship relationship = DataModel.GetModelObject(relationshipId) as ModelRelationship;

            // The start end is checked first, so a relationship with both ends on this object
            // yields index 0.
            if (relationship.Connections[0].ObjectId == id)
            {
                return MakeConnectionId(relationshipBase64Guid, "0");
            }
            else if (relationship.Connections[1].ObjectId == id)
            {
                return MakeConnectionId(relationshipBase64Guid, "1");
            }

            // Empty when the object is at neither end.
            return String.Empty;
        }

        public Int32 GetConnectionIndex(String base64Guid, String relationshipBase64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            ModelRelationship relationship = DataModel.GetModelObject(relationshipId) as ModelRelationship;

            if (relationship.Connections[0].ObjectId == id)
            {
                return 0;
            }
            else if (relationship.Connections[1].ObjectId == id)
            {
                return 1;
            }

            // -1 when the object is at neither end.
            return -1;
        }

        /// <summary>
        /// This allows the transformation to traverse a portion of the input stream.
        /// </summary>
        /// <param name="relationshipBase64Guid">the Guid of the desired relationship</param>
        /// <returns></returns>
        public XPathNodeIterator GetRelationshipNode(String relationshipBase64Guid)
        {
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            ModelRelationship relationship = DataModel.GetModelObject(relationshipId) as ModelRelationship;

            // Null when the relationship was declared through the one-argument NewRelationship.
            return relationship.Node;
        }



        /// <summary>
        /// This method is called by the transformation when we need to know whether this relationship has been
        /// printed yet or not.
        /// </summary>
        public Boolean IsRelationshipPrinted(String relationshipBase64Guid)
        {
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            ModelRelationship relationship = DataModel.GetModelObject(relationshipId) as ModelRelationship;

            return relationship.Printed;
        }

        /// <summary>
        /// This method is called by the transformation when it encounters a relationship at the
        /// appropriate place to output the relationship, thereby in effect de-duping the output of
        /// relationships.
        /// </summary>
        public Boolean MarkRelationshipPrinted(String relationshipBase64Guid)
        {
            Guid relationshipId = new Guid(Convert.FromBase64String(relationshipBase64Guid));
            ModelRelationship relationship = DataModel.GetModelObject(relationshipId) as ModelRelationship;
            // The assignment's value is returned, so the stylesheet always receives true.
            return relationship.Printed = true;
        }

        /// <summary>
        /// Scans every relationship, so cost grows with their number. As a side effect, any
        /// relationship pointing at the object is attached to it; the HasRelationship check keeps
        /// it from being added twice.
        /// </summary>
        public bool IsObjectConnectedToRelationship(string base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject model = DataModel.GetModelObject(id);
            bool isThisObjectBeingPointedTo = false;

            foreach (ModelRelationship relationship in DataModel.Relationships)
            {
                if (relationship.Connections[0].ObjectId == id || relationship.Connections[1].ObjectId == id)
                {
                    if (!model.HasRelationship(relationship))
                    {
                        model.AddRelationship(relationship);
                    }
                    isThisObjectBeingPointedTo = true;
                }
            }
            return isThisObjectBeingPointedTo;
        }


        /// <summary>
        /// Indicates whether the replacement flag was passed to the transformation,
        /// which means that the client is replacing an existing object.
        /// </summary>
        /// <returns></returns>
        public Boolean IsReplacing()
        {
            return false;
        }


        public String WeightByIndex(String connectionIndex)
        {
            return connectionIndex;
        }


        /// <summary>
        /// Returns the parent id for the specified object.
        /// </summary>
        /// <param name="base64Guid">ID for the object whose parent is wanted</param>
        /// <returns>The parentId</returns>
        public String FindParentId(String base64Guid)
        {
            // Empty when the object is unknown or has no parent.
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject model = DataModel.GetModelObject(id);
            if (model != null && model.Parent != null)
                return Convert.ToBase64String(model.Parent.Id.ToByteArray());
            return String.Empty;
        }


        /// <summary>
        /// This method is called just after creating the DOM element representation for a map object.  It should create the corresponding
        /// internal model structures so that future stylesheet logic can query these internal structures to make decisions.  The result
        /// ultimately is that aspects of the stylesheet can be generated dynamically instead of all needing to be conditional.
        /// 
        /// This method is for "simple" conversions where all the object needs to handle is its own object creation.  Other
        /// OutbindBegin... variants support other features.
        /// 
        /// </summary>
        /// <returns>The id of the newly created element to be fed into the stylesheet</returns>
        public String OutbindSimpleObject(String base64Guid, string type)
        {
            // Creates a root object with no parent and weight 0.
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            DataModel.NewModelObject(id, Guid.Empty, Channel.DocumentId, null,
                XmlQNameFactory.GetXmlQualifiedName(type, "http://schemas.elnerex.com/MindManager/Application/2003"));
            DataModel.GetModelObject(id).Weight = 0L;

            // hack for map page required for map context menu to display correctly
            if (type.ToUpper().CompareTo("MAP") == 0)
                Channel.InitializeObjectId(id);

            return base64Guid;
        }

        /// <summary>
        /// This method is called just after creating the DOM element representation for a map object.  It should create the corresponding
        /// internal model structures so that future stylesheet logic can query these internal structures to make decisions.  The result
        /// ultimately is that aspects of the stylesheet can be generated dynamically instead of all needing to be conditional.
        /// 
        /// This method is for "simple" conversions where all the object needs to handle is its own object creation.  Other
        /// OutbindBegin... variants support other features.
        /// 
        /// </summary>
        /// <returns>The id of the newly created element to be fed into the stylesheet</returns>
        public String OutbindSimpleObject(String base64Guid, String parentBase64Guid, String containingProperty, String type)
        {
            Guid myId = new Guid(Convert.FromBase64String(base64Guid));
            Guid parentId = new Guid(Convert.FromBase64String(parentBase64Guid));

            DataModel.NewModelObject(myId, parentId, Channel.DocumentId,
                XmlQNameFactory.GetXmlQualifiedName(containingProperty, "http://schemas.elnerex.com/MindManager/Application/2003"),
                XmlQNameFactory.GetXmlQualifiedName(type, "http://schemas.elnerex.com/MindManager/Application/2003"));

            return base64Guid;
        }

        /// <summary>
        /// Calls OutbindSimpleObject and assigns a weight based on the position and count values
        /// that are passed in.  This should be sufficient for most situations.
        /// </summary>
        /// <returns>The id of the newly created element to be fed into the stylesheet</returns>
        public String OutbindSimpleObject(String base64Guid, string parentBase64Guid, string containingProperty, string type, string position, string count)
        {
            // Create the object first, because the weighting below looks it up in DataModel.
            OutbindSimpleObject(base64Guid, parentBase64Guid, containingProperty, type);

            // Sort the siblings of this object now that they all have corrected weightings.
            Guid myId = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject model = DataModel.GetModelObject(myId);

            // Position and count must parse as Int64, else FormatException.
            model.WeightByPositionAndCount(Int64.Parse(position), Int64.Parse(count));
            model.Siblings.Sort(ModelObject.Comparer);

            return base64Guid;
        }

        /// <summary>
        /// OutbindSimpleObject for a homogenous element (one type of element in a container).
        /// </summary>
        /// <returns>The id of the newly created element to be fed into the stylesheet</returns>
        public String OutbindSimpleObject(String base64Guid, string parentBase64Guid, string containingProperty, string type, string indexInProperty)
        {
            OutbindSimpleObject(base64Guid, parentBase64Guid, containingProperty, type);

            Guid myId = new Guid(Convert.FromBase64String(base64Guid));
            Guid parentId = new Guid(Convert.FromBase64String(parentBase64Guid));

            ModelObject myModel = DataModel.GetModelObject(myId);
            ModelObject parentModel = DataModel.GetModelObject(parentId);

            // When WeightByPosition reports true, the parent's container property is rebalanced
            // and the siblings go to DataModel as the rebalanced items, which the stylesheet walks
            // through the Rebalancing methods.
            if (myModel.WeightByPosition(Int32.Parse(indexInProperty)))
            {
                parentModel.Rebalance(XmlQNameFactory.GetXmlQualifiedName(containingProperty, "http://schemas.elnerex.com/MindManager/Application/2003"));
                DataModel.RebalancedItems = myModel.Siblings;
            }
            return base64Guid;
        }


        /// <summary>
        /// Gets the weight for this object
        /// </summary>
        /// <param name="base64Guid">The guid for this object</param>
        /// <returns>The weight of the specified object</returns>
        public Int64 GetWeight(String base64Guid)
        {
            Guid myId = new Guid(Convert.FromBase64String(base64Guid));
            ModelObject myModel = DataModel.GetModelObject(myId);

            if (myModel != null)
            {
                return myModel.Weight;
            }

            // An unknown object gets Int64.MaxValue, so it orders after every real weight.
            return Int64.MaxValue;
        }


        /// <summary>
        /// This is called in our outbound transformation so that we can omit the Application Id element and detect whether it is mirroring another member or not.
        /// </summary>
        /// <param name="base64Guid"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public Boolean IsMirrored(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsMirrored(path);
        }


        /// <summary>
        /// Return true if the indicated property is a valid candidate to be an
        /// ExternalReference rootElement.
        /// 
        /// This basically means that it contains true Unique Indices and Ordered
        /// Index values, and has no immutable properties.
        /// </summary>
        /// <param name="base64Guid">guid of object whose property should be examined</param>
        /// <param name="path">path to the property to examine</param>
        /// <returns></returns>
        public Boolean IsValidForExternalRoot(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsValidForExternalRoot(path);
        }


        /// <summary>
        /// Returns an incremented virtual index to be used for the specified collection.
        /// </summary>
        public String GetNewVirtualIndex(String base64Guid, String path)
        {
            // Counts per object and per path. The first call for a path returns "0", then "1", "2"
            // and so on until ResetVirtualIndexes drops that object's counters.
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));

            int result = 0;

            Dictionary<string, int> dict;
            if (!_virtualIndexes.ContainsKey(id))
            {
                _virtualIndexes[id] = dict = new Dictionary<string, int>();
            }
            else
            {
                dict = _virtualIndexes[id];
            }

            if (!dict.ContainsKey(path))
            {
                dict[path] = result;
            }
            else
            {
                result = (dict[path] = dict[path] + 1);
            }

            return result.ToString();
        }

        /// <summary>
        /// Clears the virtualIndex cache.
        /// </summary>
        public Boolean ResetVirtualIndexes(String base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));

            // Removing an id with no counters does nothing; returning true lets the stylesheet
            // call this inside an expression.
            _virtualIndexes.Remove(id);

            return true;
        }


        public Boolean HasExtensionAttribute(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).HasExtensionAttribute(path);
        }

        // Allow extension attributes to specify an attribute path where the attribute that must go
        // on the element is defined in the extension attribute.
        public String GetExtractExtension(String base64Guid, String path, XPathNodeIterator parentObjectNode)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).GetExtractExtension(path, parentObjectNode);
        }

        public Boolean IsObjectWeighted(String base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsWeighted();
        }

        public Boolean IsImmutable(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsImmutable(path);
        }

        /// <summary>
        /// Returns whether the indicated property is a "group" - which means it is a
        /// non-orderd container for XML elements.
        /// </summary>
        /// <param name="path">path to group</param>
        /// <returns>true: it is a group - false: it is not a group</returns>
        public Boolean IsGroup(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsGroupProperty(path);
        }


        public Boolean IsObjectContainer(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).IsOneObjectOrObjectsProperty(path);
        }

        public Boolean ContainsTypedObjects(String localName)
        {
            return ModelObject.PropertyContainsTypedObjects(XmlQNameFactory.GetXmlQualifiedName(localName, "http://schemas.elnerex.com/MindManager/Application/2003"));
        }

        public String GetWithExtracts(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).GetWithExtracts(path);
        }

        /// <summary>
        /// Returns an XML element if the given property has a ModelExtract associated with it.
        /// </summary>
        /// <param name="base64Guid">64-bit encoded GUID of the object containing the property</param>
        /// <param name="path">the path to the model extract</param>
        /// <param name="localName">the local name of the element</param>
        /// <returns>an XML element of the given local name or null</returns>
        public String GetExtract(String base64Guid, String path, String localName)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            // The extract is keyed by path and local name, e.g. "Props" and "Color" give
            // "Props/Color".
            return DataModel.GetModelObject(id).GetExtract(path + "/" + localName);
        }

        /// <summary>
        /// Returns an string of skippable attributes if the property has been marked with an attribute
        /// that requests attributes to be skipped.
        /// </summary>
        /// <param name="base64Guid">64-bit encoded GUID of the object containing the property</param>
        /// <param name="path">the path to the model extract</param>
        /// <returns>an XML element of the given local name or null</returns>
        public String GetSkippableAttributes(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).GetSkippableAttributes(path);
        }

        public String GetMissingUniqueIndexAttributeValue(String base64Guid, String path, XPathNodeIterator iterator)
        {
            return DataModel.GetModelObject(new Guid(Convert.FromBase64String(GuidFromId(base64Guid)))).GetMissingUniqueIndexAttributeValue(path, iterator);
        }


        public Boolean ProcessGroupWhenInitFromCache(String base64Guid, String path)
        {
            Guid id = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(id).ProcessGroupWhenInitFromCache(path);
        }


        #region Rebalancing
        //---Rebalancing---//

        public Boolean RebalancingHappened()
        {
            // Logged only when rebalancing happened; the model is then queried again for the
            // result.
            if (DataModel.RebalancingHappened())
                ClientLogManager.LogWriter.Log(LogLevel.XSLTInfo, "XSLT",
                    delegate
                    {
                        return LogFormatter.LogWithType(LogLevel.XSLTInfo, "RebalancingHappened", "XSLT");
                    });
            return DataModel.RebalancingHappened();
        }

        public Boolean ResetRebalancedItems()
        {
            return DataModel.ResetRebalancedItems();
        }

        public Boolean DoneRebalancing()
        {
            DataModel.DoneRebalancing();
            // Always true, so the stylesheet can call this from an expression.
            return true;
        }

        public Boolean NextRebalancedItem()
        {
            return DataModel.NextRebalancedItem();
        }

        public String CurrentRebalancedItemId()
        {
            return DataModel.CurrentRebalancedItemId();
        }

        public String CurrentRebalancedItemWeight()
        {
            return DataModel.CurrentRebalancedItemWeight().ToString();
        }

        #endregion

        #region link info outbinding
        //---link info outbinding---//

        public string LinkTargetId(string base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            // The object must be a ModelLink, or the cast throws InvalidCastException; the same
            // holds for the two methods below.
            return Convert.ToBase64String(((ModelLink)DataModel.GetModelObject(id)).TargetId.ToByteArray());
        }

        public string LinkTargetSpaceId(string base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            return ((ModelLink)DataModel.GetModelObject(id)).TargetSpaceId.ToString();
        }

        public bool IsLinkAccessInherited(string base64Guid)
        {
            Guid id = new Guid(Convert.FromBase64String(base64Guid));
            return ((ModelLink)DataModel.GetModelObject(id)).IsAccessInherited;
        }

        #endregion

        #endregion
    }
}
