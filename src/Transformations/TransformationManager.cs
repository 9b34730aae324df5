/*
 * Holds one shared schema cache, one binary cache, and a TransformationChannel for each open
 * document, keyed by document guid. Opening a map builds a channel from the map file and registers
 * it only if loading succeeds. Closing the map removes the channel. Each channel is given this
 * manager, which exposes both caches through ICacheManager. Schema calls lock the schema cache,
 * while the channel dictionary is used without a lock.
 */
using System;
using System.Collections.Generic;
using Elnerex.IO.Log;

using Elnerex.Wildcat.AceClient.Transformations.Xml.Schema;

namespace Elnerex.Wildcat.AceClient.Transformations
{
    internal class TransformationManager : ITransformationManager, ICacheManager
    {

        #region Interface ITransformationManager
        public void AddSchema(Byte[] schemaBytes)
        {
            // Both schema calls lock the same cache object, so adding schemas and initializing
            // them never run at the same time.
            lock (_schemaCache)
            {
                _schemaCache.AddSchema(schemaBytes);
            }
        }

        public void InitializeSchemas()
        {
            lock(_schemaCache)
            {
                _schemaCache.InitializeSchemas();
            }
        }

		/// <summary>
		/// Initialize transformation model for a given guid and map path. 
		/// Called when first opening a map.
		/// </summary>
		/// <param name="mapPath">Path of ams file to transform</param>
		/// <param name="documentGuid">Guid of the document being opened</param>
        public bool InitializeTransformationModel(string mapPath, string documentGuid)
        {
			ClientLogManager.LogWriter.Log(LogLevel.Debug, "XMPP", () => LogFormatter.LogWithDescription(LogLevel.Debug, "InitializeTransformationModel", "XMPP", "InitializeTransformationModel"));

            bool result = true;
            // A guid that already has a channel is not reloaded, and the call returns true.
            if(!_channels.ContainsKey(documentGuid))
            {
                TransformationChannel channel = new TransformationChannel(documentGuid, this);
                // Exceptions from loading the map are logged with their stack trace and turned
                // into a false result.
                try
                {
                    result = channel.InitializeModelFromFile(mapPath);
                }
                catch(Exception exception)
                {
                    ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", () => LogFormatter.LogWithType(LogLevel.Error, "InitializeTransformationModel Exception: " + exception.Message + "\r\n Stack Trace: \r\n" + exception.StackTrace, "XSLT"));
                    result = false;
                }

                // Only a channel that loaded successfully is stored. A failed open leaves no entry
                // and can be retried with the same guid.
                if (result)
                    _channels[documentGuid] = channel;
            }

            return result;
        }

		/// <summary>
		/// Unloads the transformation channel for a given guid. Called when closing a map.
		/// </summary>
		/// <param name="documentGuid">Guid of the document to be closed</param>
        public void UninitializeTransformationModel(string documentGuid)
        {
            // Removing an unknown guid does nothing.
            if(_channels.ContainsKey(documentGuid))
            {
                _channels.Remove(documentGuid);
            }
        }

        public void SetBinaryDirectory(string binaryDirectory)
        {
            // This sets the static directory, so it applies to every CacheHost, not just this
            // manager's.
            CacheHost.SetExternalBinariesDirectory(binaryDirectory);
        }

        #endregion

        internal TransformationChannel LookupChannel(string documentGuid)
        {
            // Throws KeyNotFoundException for an unregistered guid; call HasChannel first to
            // check.
            return _channels[documentGuid];
        }

        internal bool HasChannel(string documentGuid)
        {
            return _channels.ContainsKey(documentGuid);
        }

        #region Interface ICacheManager
        SchemaCache ICacheManager.SchemaCache { get { return _schemaCache; } }

        CacheHost ICacheManager.CacheHost { get { return _cacheHost; } }
        #endregion

        #region Private data : Caching
        private CacheHost _cacheHost = new CacheHost();
        private SchemaCache _schemaCache = new SchemaCache();
        #endregion

        #region Private data : Transformations
        private Dictionary<string, TransformationChannel> _channels = new Dictionary<string, TransformationChannel>();
        #endregion
    }
}
