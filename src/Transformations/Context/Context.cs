/*
 * Exposes C# helpers that XSLT stylesheets call while transforming a channel's document into the
 * data model. Most helpers take a Base64 object id, optionally suffixed with "#weight", strip the
 * suffix with GuidFromId, decode it to a Guid and ask the channel's DataModel about that object's
 * schema or properties. The binary helpers read inline or file-backed binary content, hash it,
 * store it in the channel's cache host and record the hash on the channel. IsKnownBinary and
 * CacheBinary share that hash record, so a stylesheet can test a binary before caching it. The
 * only shared state is the channel and the flag set at construction.
 */
using System;
using System.IO;
using System.Xml.XPath;
using Elnerex.IO.Hash;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Transformations.Constants;
using Elnerex.Wildcat.AceClient.Transformations.Xml;
using Elnerex.Wildcat.AceClient.Transformations.Xml.Schema;

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{
    /// <summary>
    /// This class serves as the context for XSLT transformations. Any C# methods in this 
    /// class will be available within stylesheets using the "context" prefix.
    /// </summary>
    public abstract class Context
    {
        #region Fields

        /// <summary>
        /// Static value containing the "nil" string
        /// </summary>
        protected const string NilValue = "nil";

        // The transformation channel being processed
        private TransformationChannel _channel;

        // Indicates whether the model is initializing.
        private bool _isInitializingModel = false;
        #endregion

        #region Constructor
        
        // Internal constructor for the XSLT context
        internal Context(TransformationChannel channel)
        {
            _channel = channel;
        }

        // Internal constructor for the XSLT context
        internal Context(TransformationChannel channel, bool isInitializingModel)
        {
            _channel = channel;
            _isInitializingModel = isInitializingModel;
        }
        #endregion

        /// <summary>
        /// Generates a new GUID and returns it as a string suitable for inserting
        /// into XML files
        /// </summary>
        /// <returns>The new GUID as a string</returns>
        public string NewGuid()
        {
            // The 16 Guid bytes always encode to 24 Base64 characters ending in "==", which is the
            // id form every other method here decodes.
            return Convert.ToBase64String((Guid.NewGuid()).ToByteArray());
        }

        /// <summary>
        /// Determines whether the model object represented by the GUID is already in the 
        /// data model or not
        /// </summary>
        /// <param name="base64Guid">The model object GUID</param>
        /// <returns>True, if the model object exists in the data model; false, if it does not.</returns>
        public bool ObjectExists(String base64Guid)
        {
            // The id is stripped of any "#weight" suffix before decoding, so "id#3" and "id" find
            // the same object; text that is not valid Base64 throws FormatException.
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return (DataModel.GetModelObject(objectId) != null);
        }

        public bool IsLink(string base64Guid)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            // A missing object yields null, and the type test below then returns false instead of
            // throwing.
            ModelObject modelObject = DataModel.GetModelObject(objectId);
            return modelObject is ModelLink;
        }

        public bool IgnorableCondition(string condition)
        {
            // The condition is logged at error level with the channel's document id, but the
            // method always returns true so the stylesheet can continue.
            ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", delegate { return LogFormatter.LogWithDescription(LogLevel.Error, condition, "XSLT", Channel.DocumentId + ": Ignorable Condition"); });
            return true;
        }

        // Provides the Guid portion of an objectId, stripping off any attached weight
        public String GuidFromId(String objectId)
        {
            // Only the first '#' counts, so "abc#3" gives "abc" and an id without '#' comes back
            // unchanged.
            int indexMarker = objectId.IndexOf('#');
            if(indexMarker >= 0)
            {
                objectId = objectId.Substring(0,indexMarker);
            }
            return objectId;
        }

        public String GetRelationshipIdFromConnectionId(string base64Guid, out int weight)
        {
            // -1 stays the weight whenever no usable "#weight" suffix is found.
            weight = -1;
            int indexMarker = base64Guid.IndexOf('#');

            // The '#' must be neither the first nor the last character: "X#5" passes, while "#5"
            // and "X#" return an empty string with weight -1.
            if ((indexMarker > 0) && (indexMarker < (base64Guid.Length-1)))
            {
                // The weight is parsed before the id is looked up, so "X#7" sets weight 7 even
                // when X is "nil" or names no object; a non-numeric suffix throws FormatException.
                weight = Int32.Parse(base64Guid.Substring(indexMarker + 1));
                base64Guid = base64Guid.Substring(0, indexMarker); 

                // A "nil" id means there is no object to look up, so the result stays empty.
                if ((String.IsNullOrEmpty(base64Guid) == false) && (base64Guid.Equals(NilValue) == false))
                {
                    Guid objectId = new Guid(Convert.FromBase64String(base64Guid));
                    ModelObject modelObject = DataModel.GetModelObject(objectId);
                    if (modelObject != null)
                    {
                        // The model object's own id string is returned, not the Base64 text that
                        // was passed in.
                        return modelObject.IdString;
                    }
                }
            }
            return String.Empty;
        }

        public bool IsKnownBinary(String base64Guid, string path, XPathNodeIterator binaryIterator)
        {
            bool exists = false;

            // During model initialization no binary is read, so callers always get false.
            if (_isInitializingModel == false)
            {
                byte[] binary = GetBinaryData(base64Guid, path, binaryIterator);
                String hash = ComputeHash(binary);

                // An empty hash means no binary data was found, and empty data is never reported
                // as known.
                if (hash.Length > 0)
                {
                    // True only when this content was already hashed on the channel, for example
                    // by an earlier CacheBinary call with the same bytes.
                    exists = Channel.IsHashUsed(hash);
                }
            }

            return exists;
        }

        public String CacheBinary(String base64Guid, string path, XPathNodeIterator binaryIterator)
        {
            // Returns the lowercase hex hash of the content, or an empty string when no data was
            // found, in which case nothing is cached or marked.
            byte[] binary = GetBinaryData(base64Guid, path, binaryIterator);
            String hash = ComputeHash(binary);

            if (hash.Length > 0)
            {
                // The bytes are stored first, then the hash is recorded on the channel so a later
                // IsKnownBinary with the same content returns true.
                CacheBinary(binary, hash);
                Channel.MarkHashUsed(hash);
            }

            return hash;
        }

        private byte[] GetBinaryData(String base64Guid, string path, XPathNodeIterator binaryIterator)
        {
            // Stays empty unless the object's path is cached globally, the channel has a cache
            // host and the iterator yields a node; callers treat an empty result as no binary.
            byte[] binary = new byte[0];

            // The availability lookup runs before the cache host is checked, so the object id must
            // decode and the object must exist even when there is no cache host.
            if (GetCacheAvailability(base64Guid, path) == CacheAvailability.Global && Channel.CacheHost != null)
            {
                // Only the first node of the iterator is used; the call advances the iterator.
                if (binaryIterator != null && binaryIterator.MoveNext())
                {
                    if (string.IsNullOrEmpty(binaryIterator.Current.Value) == false)
                    {
                        // Binary data is stored inline
                        binary = Convert.FromBase64String(binaryIterator.Current.Value);
                    }
                    else
                    {
                        // Binary data is stored on the local filesystem
                        var locationAttribute = binaryIterator.Current.SelectSingleNode("../@ExternalBinaryLocation", NamespaceManager.Manager);
                        // The location comes from the ExternalBinaryLocation attribute on the
                        // parent of the binary node and is used directly as a file path.
                        if (locationAttribute != null && string.IsNullOrEmpty(locationAttribute.Value) == false)
                        {
                            try
                            {
                                var filename = locationAttribute.Value;
                                // The file length is cast to int, and the buffer is sized from it
                                // before the file is opened.
                                var byteCount = (int)(new System.IO.FileInfo(filename)).Length;
                                binary = new byte[byteCount];
                                // FileShare.ReadWrite lets the file be opened while other handles
                                // have it open for reading or writing.
                                using (var stream = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                                {
                                    stream.Read(binary, 0, byteCount);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A file that can't be read gives no data, so nothing is hashed or cached.
                                binary = new byte[0];
                                // The exception message and the schema path are logged so the
                                // unreadable binary can be traced.
                                ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", delegate { return LogFormatter.LogWithDescription(LogLevel.Error, "Exception: " + ex.Message + " when getting binary: " + path, "XSLT", "Context.GetBinaryData"); });
                            }
                        }
                    }
                }
            }

            return binary;
        }

        private CacheAvailability GetCacheAvailability(String base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(base64Guid));
            // The id is decoded as is, without GuidFromId, so an id carrying a "#weight" suffix
            // fails to decode here.
            return DataModel.GetModelObject(objectId).GetCacheAvailability(path);
        }

        private String ComputeHash(byte[] binary)
        {
            String hashString = String.Empty;
            // A new hasher is created for each call.
            IHashProvider hasher = new SHA256Hash();

            // Empty input skips hashing and returns an empty string, which is how callers detect
            // that no binary was found.
            if (binary.Length > 0)
            {
                // BitConverter.ToString gives dash-separated uppercase pairs, so bytes AB 01
                // become "AB-01", then "AB01" after the Replace, then "ab01" after ToLower.
                hashString = BitConverter.ToString(hasher.ComputeHash(binary)).Replace("-", String.Empty);
                hashString = hashString.ToLower();
            }

            return hashString;
        }

        private void CacheBinary(byte[] binary, String hash)
        {
            string logMessage = null;

            // Content whose hash the cache host already holds is not stored again and is not
            // logged as new.
            if (!Channel.CacheHost.HasBinary(hash))
            {
                // Cache the binary
                Channel.CacheHost.CacheBinary(hash, binary); // in bytes
                logMessage = "Caching new binary " + hash;
            }

            if (logMessage != null)
            {
                // Only newly stored binaries are logged, at metric level.
                ClientLogManager.LogWriter.Log(LogLevel.Metric, "Cache", delegate { return LogFormatter.LogWithType(LogLevel.Metric, logMessage, "Cache"); });
            }
        }

        public bool IsGuid(string test)
        {
            bool guidIsValid = false;

            // Text whose length differs from CacheInfoKey.IdLength is rejected without decoding.
            if (test.Length == CacheInfoKey.IdLength)
            {
                try
                {
                    byte[] guidBuffer = Convert.FromBase64String(test);
                    // A Guid is exactly 16 bytes, so Base64 text of the right length that decodes
                    // to any other size is rejected.
                    if (guidBuffer.Length == 16)
                    {
                        guidIsValid = true;
                    }
                }
                catch (FormatException)
                {
                    // Text of the id length that is not Base64 is no guid.
                }
            }

            return guidIsValid;
        }

        /// <summary>
        /// Always returns true so that it can be called from a stylesheet expression; the link
        /// changes only when the id names a ModelLink and both target values are non-empty.
        /// </summary>
        public bool SetLinkTarget(string base64Guid, String targetBase64Guid, String targetSpaceBase64Guid)
        {
            Guid linkId = new Guid(Convert.FromBase64String(base64Guid));
            ModelLink link = DataModel.GetModelObject(linkId) as ModelLink;

            if ((link != null) && (string.IsNullOrEmpty(targetBase64Guid) == false) && (string.IsNullOrEmpty(targetSpaceBase64Guid) == false) )
            {
                link.TargetId = new Guid(Convert.FromBase64String(targetBase64Guid));
                // The target space value is parsed with Int32.Parse, so non-numeric text throws
                // FormatException after TargetId has already been set.
                link.TargetSpaceId = Int32.Parse(targetSpaceBase64Guid);
            }

            return true;
        }

        public string DeleteObject(String base64Guid)
        {
            // The id is decoded without GuidFromId, so a "#weight" suffix makes decoding fail.
            Guid id = new Guid(Convert.FromBase64String(base64Guid));

            // Do not allow deletion of the root MindMap. This is a serious error condition
            // which will result in undefined behavior.
            if (!Channel.ObjectId.Equals(id))
            {
                // Every id other than the channel's root object is passed to RemoveModelObject.
                DataModel.RemoveModelObject(id);
            }
            // The input is returned unchanged whether or not anything was removed.
            return base64Guid;
        }

        public bool IsTimestamped(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsTimestamped(path);
        }

        public bool IsUnindexedRepeatableProperty(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsUnindexedRepeatableProperty(path);
        }

        public string GetTimestampAttributeName(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).GetTimestampAttributeName(path);
        }

        public string GetUniqueIndexAttributeName(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).GetUniqueIndexAttributeName(path);
        }

        public string GetIndexAttributeName(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).GetIndexAttributeName(path);
        }

        public string GetUserAttributeName(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).GetUserAttributeName(path);
        }
        
        public bool IsPropertyPerUserNoContext(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsPropertyPerUserNoContext(path);
        }

        public string GetPropertyContext(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            
            // The model's PropertyContext is turned into the text the stylesheet compares against,
            // through TranslateContext.
            return TranslateContext(DataModel.GetModelObject(objectId).GetPropertyContext(path));
        }

        public string GetNamespacePrefix(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).GetNamespacePrefix(path);
        }

        public bool IsAlwaysForeign(string base64Guid, string path)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsAlwaysForeign(path);
        }

        public bool IsContainingPropertyRequired(string parentBase64Guid, string containingProperty)
        {
            // An empty parent id returns false without any model lookup.
            Boolean result = false;

            if (string.IsNullOrEmpty(parentBase64Guid) == false)
            {
                Guid parentObjectId = new Guid(Convert.FromBase64String(parentBase64Guid));
                result = DataModel.GetModelObject(parentObjectId).IsContainingPropertyRequired(containingProperty);
            }

            return result;
        }

        public String GetCustomPropertyContext(String uri)
        {
            // Unknown uris give an empty string, the same value TranslateContext returns for an
            // unmapped context.
            if (TransformationChannel.CustomAttributeContexts.ContainsKey(uri))
            {
                return TranslateContext(TransformationChannel.CustomAttributeContexts[uri]);
            }
            else
            {
                return string.Empty;
            }
        }

        private String TranslateContext(PropertyContext context)
        {
            // Both Private and Active map to "private"; any value not listed maps to an empty
            // string.
            switch (context)
            {
                case PropertyContext.Private:
                    return "private";

                case PropertyContext.Active:
                    return "private";

                case PropertyContext.Shared:
                    return "shared";

                case PropertyContext.Isolated:
                    return "isolated";

                default:
                    return String.Empty;
            }
        }

        public bool IsAttribute(string base64Guid, string schemaPath, string attributeName)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsAttribute(schemaPath, attributeName);
        }        
        
        public bool IsKnown(string base64Guid, string schemaPath, string attributeName)
        {
            Guid objectId = new Guid(Convert.FromBase64String(GuidFromId(base64Guid)));
            return DataModel.GetModelObject(objectId).IsKnown(schemaPath, attributeName);
        }

        public string RootId()
        {
            // Gives the channel's root object id in the same 24-character Base64 form that NewGuid
            // produces.
            return Convert.ToBase64String(Channel.ObjectId.ToByteArray());
        }

        public String GetMode()
        {
            return string.Empty;
        }

        public XPathNodeIterator Empty()
        {
            // Returns one shared empty iterator, so a stylesheet can get an empty node set without
            // building nodes.
            return EmptyXPathNodeIterator.Empty;
        }

        /// <summary>
        /// Forces the transformation to abort and throw the specified exception.
        /// </summary>
        /// <param name="error">The exception to be thrown</param>
        public bool Exception(String error)
        {
            // Declared to return bool so a stylesheet can call it inside an expression, but it
            // never returns because it always throws.
            throw new InvalidDataException(error);
        }

        /// <summary>
        /// Returns the session's persist key for this client.
        /// </summary>
        /// <returns>The session's persist key for this client.</returns>
        public String SessionContextKey()
        {
            return string.Empty;
        }
        #region Properties

        internal TransformationChannel Channel
        {
            get { return _channel; }
        }

        /// <summary>
        /// Virtual, so a derived context can answer model lookups from another Model than the
        /// channel's.
        /// </summary>
        internal virtual Model DataModel
        {
            get { return _channel.DataModel; }
        }

        #endregion

        #region EmptyXPathNodeIterator class
        /// <summary>
        /// Has no position or node state, which is why a single static instance is shared and Clone
        /// returns that same instance.
        /// </summary>
        private sealed class EmptyXPathNodeIterator : XPathNodeIterator
        {
            static Context.EmptyXPathNodeIterator _empty = new Context.EmptyXPathNodeIterator();

            public override XPathNodeIterator Clone()
            {
                return this;
            }
            public override bool MoveNext()
            {
                // Always false, so no Current node is ever exposed and Current stays null.
                return false;
            }
            public override XPathNavigator Current
            {
                get { return null; }
            }
            public override int CurrentPosition
            {
                get { return 0; }
            }
            public static XPathNodeIterator Empty
            {
                get { return EmptyXPathNodeIterator._empty; }
            }
        }
        #endregion
    }
}
