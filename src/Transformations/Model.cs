#region using statements

using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using Elnerex.Wildcat.AceClient.Transformations.Xml.Schema;
using Elnerex.Wildcat.AceClient.Transformations.Xml;
using Elnerex.Wildcat.AceClient.Transformations.Context;

#endregion

namespace Elnerex.Wildcat.AceClient.Transformations
{
    /// <summary>
    /// Contains a cache of ModelObjects corresponding to the ObjectId of the 
    /// current transformation channel.
    /// </summary>
    internal class Model
    {
        /// <summary>
        /// List of relationships in this document
        /// </summary>
        private List<ModelRelationship> _relationships = new List<ModelRelationship>();

        /// <summary>
        /// Cache of objects in the current document. Model implementations will probably add in other indexes to 
        /// make lookups in several ways, but this is the most tried and trusted way to get a model object 
        /// (by corresponding item base64 guid)
        /// </summary>
        protected Dictionary<Guid, ModelObject> _modelObjects = new Dictionary<Guid, ModelObject>();

        // For applying Binary Available delta
        protected TransformationChannel _channel;
        private SchemaCache _schemaCache;

        /// <summary>
        /// Current version of the document this object is representing
        /// </summary>
        private int _version;

        // These list members are for dealing with rebalancing in the xslt side as the xslt document
        // is being constructed. When the xslt gets to the node that might have had its
        // weight changed, we look here to see if it did. If it did, we set the new weight in that node.
        // Even if other nodes are rebalanced, they don't affect the node in question.  When the final 
        // node in question is hit, we should have all of them and it is safe to do the rebalancing
        // at that time instead of waiting for the finalization of the xslt.
        protected IEnumerator<ModelObject> _rebalancedItemsEnumerator;
        protected List<ModelObject> _rebalancedItems;

        #region Constructors

        internal Model(TransformationChannel channel, SchemaCache schemaCache)
        {
            _channel = channel;
            _schemaCache = schemaCache;
        }

        #endregion

        #region Construction and Modification of Relationships

        internal ModelRelationship NewRelationship(Guid relationshipId,
            string documentId, XPathNodeIterator node)
        {
            ModelRelationship modelRelationship = null;
            // The first sighting creates the relationship under the channel's root object, which
            // must already be in the cache or the lookup throws.
            if (!_modelObjects.ContainsKey(relationshipId))
            {
                modelRelationship = new ModelRelationship(relationshipId,
                                                          _modelObjects[_channel.ObjectId],
                                                          documentId, node, _schemaCache);
                _modelObjects.Add(relationshipId, modelRelationship);
                Relationships.Add(modelRelationship);
            }
            else
            {
                modelRelationship = _modelObjects[relationshipId] as ModelRelationship;
                // A relationship created earlier without a node can gain one later. An existing
                // node is never replaced.
                if (modelRelationship.Node == null)
                {
                    // if node is null, then we are re-using a created guid.
                    if (node != null)
                    {
                        modelRelationship.Node = node;
                    }
                }
            }

            return modelRelationship;
        }

        internal void ConnectRelationship(Guid relationshipId,
            int connectionIndex, Guid objectId, XPathNodeIterator connectionNode)
        {
            // The relationship must already exist from NewRelationship, or this throws.
            ModelRelationship modelRelationship =
                _modelObjects[relationshipId] as ModelRelationship;

            // It is possible that we are trying to connect some object that does not exist. This is perhaps because 
            // that object has already been deleted later in the history.
            ModelObject target;
            // The target may have been deleted later in the history. The connection is still
            // recorded by id, and the lookup result is not used.
            _modelObjects.TryGetValue(objectId, out target);

            modelRelationship.ConnectTo(objectId, connectionIndex, connectionNode);
        }

        internal void ConnectRelationship(Guid relationshipId,
            int connectionIndex, Guid objectId)
        {
            ConnectRelationship(relationshipId, connectionIndex, objectId, null);
        }

        internal List<ModelRelationship> Relationships
        {
            get
            {
                return _relationships;
            }
        }

        #endregion

        /// <summary>
        /// Linear scan of all cached objects, so the cost grows with document size.
        /// </summary>
        internal bool HasDocumentLinkTo(Guid id)
        {
            foreach (ModelObject obj in _modelObjects.Values)
            {
                ModelLink modelLink = obj as ModelLink;
                if (modelLink != null)
                {
                    if (
                        modelLink.TargetId.Equals(id) && modelLink.TypeName.Equals(
                                 XmlQNameFactory.GetXmlQualifiedName("DocumentLink")))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #region ModelObject methods

        internal ModelObject GetModelObject(Guid id)
        {
            ModelObject obj;
            // Returns null instead of throwing, and callers rely on this to test existence.
            if (!_modelObjects.TryGetValue(id, out obj)) obj = null;
            return obj;
        }

        internal ModelObject NewModelObject(Guid id, Guid parentId,
            string documentId, XmlQualifiedName containingProperty, XmlQualifiedName type)
        {
            ModelObject parent = null;
            if (parentId != Guid.Empty)
            {
                // A parent id that is not in the cache throws, so parents must be bound before
                // their children.
                parent = _modelObjects[parentId];
            }
            if(_modelObjects.ContainsKey(id))
            {
                // Re-creating an existing id first removes the old object and its links, so the
                // new one replaces it rather than duplicating it.
                RemoveModelObject(id);
            }

            // actually make the inbound type
            ModelObject newObject;
            // Link types become ModelLink only when they have a parent. A parentless link is built
            // as a plain object.
            if (parent != null && _schemaCache.IsLink(type))
            {
                newObject = new ModelLink(id, parent, documentId, Guid.Empty, -1,
                    type.Name.Equals("DocumentLink"), type, _schemaCache);
            }
            else
            {
                newObject = new ModelObject(id, parent, documentId, type, _schemaCache);
            }

            // add the type to its parent
            if (parent != null)
            {
                parent.AddModelObject(newObject, containingProperty);
            }

            _modelObjects.Add(id, newObject);
            return newObject;
        }

        internal virtual void RemoveModelObject(Guid id)
        {
            ModelObject obj;
            if (_modelObjects.TryGetValue(id, out obj))
            {
                obj.RemoveSelf(_modelObjects, _relationships);
            }
        }

        #endregion

        #region Rebalanced item methods

        internal bool RebalancingHappened()
        {
            return (_rebalancedItems != null);
        }

        internal void DoneRebalancing()
        {
            // this is paranoid, but better to be safe than sorry
            _rebalancedItemsEnumerator = null;
        }

        internal bool ResetRebalancedItems()
        {
            if (RebalancingHappened())
            {
                // Rebalanced items must be reset before iterating, otherwise NextRebalancedItem
                // dereferences a null enumerator.
                _rebalancedItemsEnumerator = _rebalancedItems.GetEnumerator();
            }
            return true;
        }

        internal bool NextRebalancedItem()
        {
            return RebalancingHappened() && _rebalancedItemsEnumerator.MoveNext();
        }

        internal string CurrentRebalancedItemId()
        {
            // Current is valid only after a NextRebalancedItem call that returned true.
            if (RebalancingHappened())
            {
                return Convert.ToBase64String(_rebalancedItemsEnumerator.Current.Id.ToByteArray());
            }
            return string.Empty;
        }

        internal long CurrentRebalancedItemWeight()
        {
            if (RebalancingHappened())
            {
                return _rebalancedItemsEnumerator.Current.Weight;
            }
            return 0;
        }
        #endregion

        internal List<ModelObject> RebalancedItems
        {
            set { _rebalancedItems = value; }
        }

        internal int Version
        {
            get
            {               
                return _version;
            }
            set
            {
                _version = value;
            }
        }
    }
}
