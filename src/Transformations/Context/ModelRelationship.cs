using System;
using System.Collections.Generic;
using System.Xml.XPath;

using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Transformations.Xml;

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{

    /// <summary>
    /// An implementation of ModelObject for representing a Relationship.
    /// </summary>
    internal class ModelRelationship : ModelObject
    {
        private XPathNodeIterator _node; // should be temporary
        private bool _alreadyOutput = false;
        /// <summary>
        /// Slot 0 holds the start connection and slot 1 the end; any other index passed to
        /// ConnectTo throws IndexOutOfRangeException.
        /// </summary>
        private ConnectionInfo[] _connections = new ConnectionInfo[2];

        internal ModelRelationship(Guid relationshipId, ModelObject parent, string documentId, XPathNodeIterator node, Xml.Schema.SchemaCache schemaCache)
            : base(relationshipId, parent, documentId, XmlQNameFactory.GetXmlQualifiedName("Relationship", "http://schemas.elnerex.com/MindManager/Application/2003"), schemaCache)
        {
            _node = node;
        }


        /// <summary>
        /// Clear our reference from all objects we're attached to.
        /// </summary>
        internal override void RemoveSelf(Dictionary<Guid, ModelObject> modelObjects, List<ModelRelationship> relationships)
        {
            // Detach from both endpoints before leaving the relationships list and calling base;
            // an endpoint missing from modelObjects is skipped.
            ModelObject startConnector;
            if (modelObjects.TryGetValue(_connections[0].ObjectId, out startConnector))
            {
                startConnector.RemoveChild(this);
            }
            ModelObject endConnector;
            if (modelObjects.TryGetValue(_connections[1].ObjectId, out endConnector))
            {
                endConnector.RemoveChild(this);
            }

            ClientLogManager.LogWriter.Log(LogLevel.XSLTInfo, "XSLT",
                () =>
                    {
                        string description = string.Format("{1}: Relationship {0} removing self", IdString, _documentId);
                        return LogFormatter.LogWithDescription(LogLevel.XSLTInfo, description, "XSLT", description);
                    });

            relationships.Remove(this);
            base.RemoveSelf(modelObjects, relationships);
        }


        /// <summary>
        /// Make a connection to another object.
        /// </summary>
        /// <param name="connectedObjectId"></param>
        /// <param name="connectionIndex"></param>
        internal void ConnectTo(Guid connectedObjectId, int connectionIndex, XPathNodeIterator node)
        {
            // Overwrites whatever was connected at this index. Node may be null, as
            // ReconnectRelationship passes, leaving no cached node for that end.
            _connections[connectionIndex] = new ConnectionInfo(connectedObjectId, node);
        }


        /// <summary>
        /// Returns the live array, so writes through it change this relationship.
        /// </summary>
        internal ConnectionInfo[] Connections
        {
            get { return _connections; }
        }

        internal XPathNodeIterator Node
        {
            get { return _node; }
            set { _node = value; }
        }

        /// <summary>
        /// Set by MarkRelationshipPrinted so the stylesheet outputs each relationship only once.
        /// </summary>
        internal bool Printed
        {
            get { return _alreadyOutput; }
            set { _alreadyOutput = value; }
        }


    }

    /// <summary>
    /// This is just being used as a struct.
    /// </summary>
    internal struct ConnectionInfo
    {
        internal Guid ObjectId;
        internal XPathNodeIterator Node; // we cache the node to not have to lookup the node from the document, and storing the iterator lets us move around the document

        internal ConnectionInfo(Guid connectedObjectId, XPathNodeIterator node)
        {
            ObjectId = connectedObjectId;
            Node = node;
        }
    }
}
