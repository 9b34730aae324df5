/*
 * Runs one document's messages through two XSLT stylesheets that are embedded in the assembly.
 * DoOutboundTransform turns XML text into an output stream, DoInboundTransform turns received
 * bytes into an output stream, and InitializeModelFromFile feeds a file through the outbound
 * stylesheet. For each run a fresh context object is registered as an XSLT extension object, so
 * the stylesheet can call back into this channel (model, cache host, object id) while it
 * transforms. The compiled stylesheets are static, compiled lazily once and shared by every
 * channel, while each channel serializes its own runs by locking on itself. InitializeObjectId
 * should come before transforms, because RootId is built from the object id and otherwise carries
 * Guid.Empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using Elnerex.IO.Log;
using Elnerex.Wildcat.AceClient.Transformations.Xml;
using Elnerex.Wildcat.AceClient.Transformations.Context;
using Elnerex.Wildcat.AceClient.Transformations.Xml.Schema;

namespace Elnerex.Wildcat.AceClient.Transformations
{
    internal class TransformationChannel
    {
		/// <summary>
		/// The model is created at the end, because ResetModel reads _cacheManager.SchemaCache and
		/// so needs the cache manager already assigned.
		/// </summary>
		internal TransformationChannel(string documentGuid, ICacheManager cacheManager)
		{
            _cacheManager = cacheManager;
		    _documentGuid = documentGuid;
			ResetModel();
		}
		/// <summary>
		/// A single static dictionary shared by every channel in the process, not per document.
		/// </summary>
		internal static Dictionary<string, PropertyContext> CustomAttributeContexts { get { return __customAttributeContexts; } }

        internal Model DataModel { get { return _dataModel; } }

        internal Guid ObjectId { get { return _objectId; } }

        internal CacheHost CacheHost { get { return _cacheManager.CacheHost; } }

        internal string DocumentId { get { return _documentGuid; } }

        internal bool RevertHappened
        {
            get { return _revertHappened; }
            set { _revertHappened = value; }
        }
        /// <summary>
        /// Starts at 0, because the constructor's ResetModel runs with no previous model.
        /// </summary>
        internal int ModelVersion { get { return _dataModel.Version; } }
	 
		/// <summary>
		/// Loads and compiles an embedded stylesheet into the ref target; on an XsltException the
		/// error is logged and not rethrown, so the target is left as the newly constructed
		/// instance without a loaded stylesheet.
		/// </summary>
		internal static void InitializeTransformation(ref XslCompiledTransform transformation, string resourceName)
		{
			// Called only from the static properties of this class, so the calling assembly is the
			// one holding the embedded .xslt resources; it is also handed to StylesheetManager,
			// which resolves the stylesheet's imports.
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
			Stream stream = assembly.GetManifestResourceStream(resourceName);

			// The true argument turns on debug information for the compiled stylesheet.
			transformation = new XslCompiledTransform(true);

			using (XmlTextReader reader = new XmlTextReader(stream))
			{
				try
				{
                    // XsltSettings(true, true) enables the document() function and embedded script
                    // blocks for this stylesheet.
                    transformation.Load(reader, new XsltSettings(true, true), new StylesheetManager(assembly));            
				}
				catch (XsltException xsltException)
				{
					ClientLogManager.LogWriter.Log(
						LogLevel.Error, 
						"XSLT",
                        () => LogFormatter.LogWithType(
								LogLevel.Error,
								"Initialize Transformation Exception: " + xsltException.Message + "\r\n Stack Trace: \r\n" + xsltException.StackTrace,
								"XSLT"));
				}
			}
		}

        internal void InitializeObjectId(Guid objectId)
        {
            _objectId = objectId;
        }

        #region Model transformations
		/// <summary>
		/// Returns false when the file cannot be opened or the transform raises an XsltException;
		/// any other exception thrown during the transform propagates to the caller.
		/// </summary>
		internal bool InitializeModelFromFile(string path)
		{
			ClientLogManager.LogWriter.Log(LogLevel.Debug, "XSLT", 
                    () => LogFormatter.LogWithType(LogLevel.Debug, "InitializeModelFromFile", "XSLT"));

            XPathDocument document = null;
            try
            {
                document = new XPathDocument(path);
            }
            catch (IOException ioe)
            {
                ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", 
                		() => LogFormatter.LogWithDescription(LogLevel.Error, "Initialize Model Transformation Error", "XSLT", "Failed to open model file: " + ioe.Message));
                return false;
            }

            catch (Exception e)
            {
                ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", 
                		() => LogFormatter.LogWithType(LogLevel.Error, "Initialize Model Outbound Transformation Exception: " + e.Message + "\r\n Stack Trace: \r\n" + e.StackTrace, "XSLT"));
                return false;
            }
			
            // The true flag marks this context as the model-initialization run, unlike the false
            // used by normal outbound transforms.
            OutboundContext context = CreateOutboundContext(true);

            XsltArgumentList argumentList = new XsltArgumentList();
			
            // The same context is registered under both the base and the outbound namespace, so
            // extension functions resolve under either prefix.
            argumentList.AddExtensionObject(BaseNamespaceUri, context);
			argumentList.AddExtensionObject(OutboundBaseNamespaceUri, context);
			// RootId is an empty string here, while normal transforms pass the Base64 form of
			// ObjectId.
			argumentList.AddParam(RootIdParameterName, BaseNamespaceUri, string.Empty);

            XmlWriterSettings writerSettings = new XmlWriterSettings();

            // The XML written to this stream is thrown away when the using block ends; the run's
            // only results are the returned flag and whatever the context does during the
            // transform.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memoryStream, writerSettings))
                {
                   try
                    { 
                        ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", 
                                () => LogFormatter.LogWithDescription(LogLevel.Info, "Initialize Model Transformation Start", "XSLT", "Initialize Model Transformation"));
                        OutboundTransformation.Transform(document, argumentList, writer);

		                ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", 
                                () => LogFormatter.LogWithDescription(LogLevel.Info, "Initialize Model Transformation End", "XSLT", "Initialize Model Transformation"));
					}
					catch (XsltException xsltException)
					{
						ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", 
                				() => LogFormatter.LogWithType(LogLevel.Error, "Initialize Model Outbound Transformation Exception: " + xsltException.Message + "\r\n Stack Trace: \r\n" + xsltException.StackTrace, "XSLT"));
                        return false;
					}
				} 
			}

            return true;
        }
		#endregion

        #region Transformations
		/// <summary>
		/// Only the outbound stylesheet parameters that BuildOutboundArgumentList adds are used,
		/// and IgnoreMessage is always false. The caller owns the returned stream.
		/// </summary>
		internal MemoryStream DoOutboundTransform(string xml)
        {
            var messageDocument = new XPathDocument(new StringReader(xml));
            var xsltArgv = new XsltArgumentList();

            var dataStream = DoOutboundTransformInternal(messageDocument, xsltArgv, false);
            // The writer leaves the position at the end of the data, so it is rewound so that
            // readers start at the first byte.
            dataStream.Seek(0, SeekOrigin.Begin);

            return dataStream;
        }

        /// <summary>
        /// Copies each top-level element in the input through a BinaryInjectionDenaliXmlWriter into
        /// a new rewound stream. Reading starts at the input's current position, so the caller must
        /// rewind it first.
        /// </summary>
        internal static MemoryStream InjectBinaries(MemoryStream memoryStream)
        {
            MemoryStream injectedMemoryStream = new MemoryStream();
            XmlWriterSettings writerSettings = new XmlWriterSettings();
            writerSettings.OmitXmlDeclaration = true;
            // Auto conformance lets the output be a fragment holding several top-level elements
            // instead of a single document.
            writerSettings.ConformanceLevel = ConformanceLevel.Auto;
            using ( XmlWriter writer = XmlWriter.Create( injectedMemoryStream, writerSettings ) )
            {
                using( BinaryInjectionDenaliXmlWriter injectionWriter = new BinaryInjectionDenaliXmlWriter( writer ) )
                {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    // Fragment conformance accepts several sibling root elements, which is what
                    // the outbound transform writes with ConformanceLevel.Auto.
                    readerSettings.ConformanceLevel = ConformanceLevel.Fragment;
                    using ( XmlReader reader = XmlReader.Create( memoryStream, readerSettings ) )
                    {
                        // MoveToContent skips whitespace and comments; the loop ends at end of
                        // input (None) or at the first top-level text or other non-element node,
                        // and content after that point is not copied.
                        while( reader.MoveToContent() == XmlNodeType.Element )
                        {
                            // WriteNode moves the reader past the element, so each pass starts at
                            // the next sibling; false means default attributes are not written.
                            injectionWriter.WriteNode( reader, false );
                        }
                    }
                }
            }

            // By this point the using blocks have disposed the writers and flushed them, so the
            // rewound stream holds the complete output.
            injectedMemoryStream.Seek( 0, SeekOrigin.Begin );

            return injectedMemoryStream;
        }

        internal bool IsKnownInboundTransform(string transactionId)
        {
            // An empty id never counts as known, even if an empty id was added by an earlier
            // inbound transform.
            return transactionId.Length > 0 && _knownInboundTransformIds.Contains(transactionId);
        }

        /// <summary>
        /// Parses the bytes, runs the inbound stylesheet and returns the rewound result. The
        /// transaction id is recorded only when the transform succeeds.
        /// </summary>
        internal MemoryStream DoInboundTransform(byte[] xml, string transactionId, string userId, bool cameFromCurrentUser)
        {
            MemoryStream inputMemoryStream = new MemoryStream(xml);
            inputMemoryStream.Seek(0, SeekOrigin.Begin);
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // With DTDs ignored and no resolver, the parser does not load external entities or
            // DTDs while reading the message.
            readerSettings.DtdProcessing = DtdProcessing.Ignore;
            readerSettings.XmlResolver = null;
            XPathDocument messageDocument;
            using (XmlReader reader = XmlReader.Create(inputMemoryStream, readerSettings))
            {
                messageDocument = new XPathDocument(reader);
            }

            // The null argument list makes DoInboundTransformInternal create a new list.
            var dataStream = DoInboundTransformInternal(messageDocument, null, false, transactionId, userId, cameFromCurrentUser );
            dataStream.Seek(0, SeekOrigin.Begin);

            // Added without a duplicate check, so a transaction id transformed twice appears twice
            // in the list.
            _knownInboundTransformIds.Add(transactionId);
            return dataStream;
        }
        #endregion

        #region Hash Management
        /// <summary>
        /// A linear search of the list, so each call costs time proportional to the number of
        /// hashes marked so far.
        /// </summary>
        internal bool IsHashUsed(string hash)
        {
            return _usedHashes.Contains(hash);
        }

        /// <summary>
        /// The check keeps every hash in the list at most once.
        /// </summary>
        internal void MarkHashUsed(string hash)
        {
            if (!_usedHashes.Contains(hash))
            {
                _usedHashes.Add(hash);
            }
        }
        #endregion

        #region Private functionality : Transformations
        /// <summary>
        /// Builds a new outbound context and parameter list, then transforms into a new stream that
        /// is left positioned at its end; callers rewind it.
        /// </summary>
        private MemoryStream DoOutboundTransformInternal( XPathDocument messageDocument, XsltArgumentList xsltArgv, bool ignoreMessage )
        {
            // Locks on the channel, so two outbound or inbound runs on the same channel never run
            // at once, while different channels can share the static compiled stylesheets at the
            // same time.
            lock(this)
            {
                XsltArgumentList argumentList = xsltArgv ?? new XsltArgumentList( );
                MemoryStream dataStream = new MemoryStream( );
                OutboundContext context = CreateOutboundContext(false);

                // When the caller passes its own list, it must not already hold these extension
                // objects or parameters, because XsltArgumentList rejects duplicate registrations.
                BuildOutboundArgumentList( argumentList, context, ignoreMessage );

                XmlWriterSettings writerSettings = new XmlWriterSettings( );
                writerSettings.OmitXmlDeclaration = true;
                writerSettings.ConformanceLevel = ConformanceLevel.Auto;

                using( XmlWriter writer = XmlWriter.Create( dataStream, writerSettings ) )
                {
                    ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Info, "Outbound Transformation Start", "XSLT", "Outbound Transformation"));

                    try
                    {
                        OutboundTransformation.Transform( messageDocument, argumentList, writer );
                    }
                    catch( Exception e )
                    {
                        ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", () => LogFormatter.LogWithType(LogLevel.Error, "Outbound Transformation Exception: " + e.Message + "\r\n Stack Trace: \r\n" + e.StackTrace, "XSLT"));
                        // Rethrown after logging, so callers see the original exception and no
                        // stream is returned.
                        throw;
                    }
                }

                ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Info, "Outbound Transformation End", "XSLT", "Outbound Transformation"));
                return dataStream;
            }
        }

        /// <summary>
        /// The inbound stylesheet writes straight to the stream, so output formatting comes from
        /// the stylesheet's own output settings and not from XmlWriterSettings.
        /// </summary>
        private MemoryStream DoInboundTransformInternal( XPathDocument messageDocument, XsltArgumentList xsltArgv, bool ignoreMessage, string transactionId, string userId, bool cameFromCurrentUser )
        {
            lock(this)
            {
                XsltArgumentList argumentList = xsltArgv ?? new XsltArgumentList( );
                MemoryStream dataStream = new MemoryStream( );
                // The context carries the transaction id, the user id and the current-user flag,
                // so the stylesheet can reach them through its extension functions.
                InboundContext context = CreateInboundContext( transactionId, userId, cameFromCurrentUser );

                BuildInboundArgumentList( argumentList, context );
                
                ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Info, "Inbound Transformation Start: " + transactionId, "XSLT", "Inbound Transformation"));     

                try
                {
                    InboundTransformation.Transform( messageDocument, argumentList, dataStream );
                }
                catch(Exception e )
                {
                    ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", () => LogFormatter.LogWithType(LogLevel.Error, "Inbound Transformation Exception: " + e.Message + "\r\n Stack Trace: \r\n" + e.StackTrace, "XSLT"));
                    throw;
                }

                ClientLogManager.LogWriter.Log(LogLevel.Info, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Info, "Inbound Transformation End: " + transactionId, "XSLT", "Outbound Transformation"));

                return dataStream;
            }
        }

        /// <summary>
        /// Registers the context under two namespaces and adds three parameters to the given list.
        /// </summary>
        private void BuildOutboundArgumentList( XsltArgumentList argumentList, OutboundContext context, bool ignoreMessage )
        {
            argumentList.AddExtensionObject( BaseNamespaceUri, context );
            argumentList.AddExtensionObject( OutboundBaseNamespaceUri, context );

            // Passes the constant 64 to the stylesheet as MaximalDescriptionLength.
            argumentList.AddParam( MaximalDescriptionLengthParameterName, OutboundBaseNamespaceUri, MaximalDescriptionLength );
            argumentList.AddParam( IgnoreMessageParameterName, OutboundBaseNamespaceUri, ignoreMessage );
            // The 16 bytes of ObjectId become a 24-character Base64 string, and the stylesheet
            // receives that string as RootId.
            argumentList.AddParam( RootIdParameterName, BaseNamespaceUri, Convert.ToBase64String(ObjectId.ToByteArray()) );
            
        }

        /// <summary>
        /// Unlike the outbound list, this one passes only RootId, with no description length and no
        /// IgnoreMessage parameter.
        /// </summary>
        private void BuildInboundArgumentList( XsltArgumentList argumentList, InboundContext context )
        {
            argumentList.AddExtensionObject( BaseNamespaceUri, context );
            argumentList.AddExtensionObject( InboundBaseNamespaceUri, context );

            argumentList.AddParam(RootIdParameterName, BaseNamespaceUri, Convert.ToBase64String(ObjectId.ToByteArray()));
        }
        #endregion

        #region Private functionality : Misc

        private void ResetModel()
        {
            // The version counts up across resets: if the current model has version 3, the new
            // model gets 4; the first model gets 0.
            int modelVersion = _dataModel != null ? _dataModel.Version + 1 : 0;
            _dataModel = new Model(this, _cacheManager.SchemaCache);
            _dataModel.Version = modelVersion;
        }

        /// <summary>
        /// Compiled lazily on first use and then shared by every channel. The lock makes sure only
        /// one thread compiles it.
        /// </summary>
        private static XslCompiledTransform InboundTransformation
        {
            get
            {
                lock (__inboundGuard)
                {
                    if( __inboundCompiledTransform == null )
                    {
                        InitializeTransformation(ref __inboundCompiledTransform, "Elnerex.Wildcat.AceClient.Transformations.Xsl.InboundBase.xslt");
                    }
                }
                // Read outside the lock; after the first compile the field is never assigned
                // again, so every caller gets the same instance.
                return __inboundCompiledTransform;
            }
        }

	    /// <summary>
	    /// Same lazy, locked, one-time compilation as InboundTransformation, but for the outbound
	    /// stylesheet and with its own lock object.
	    /// </summary>
	    private static XslCompiledTransform OutboundTransformation
	    {
	        get
	        {
                lock( __outboundGuard )
                {
                    if( __outboundCompiledTransform == null )
                    {
                        InitializeTransformation( ref __outboundCompiledTransform, "Elnerex.Wildcat.AceClient.Transformations.Xsl.OutboundBase.xslt" );
                    }
                }
                return __outboundCompiledTransform;
            }
        }

        private InboundContext CreateInboundContext(string transactionId, string userId, bool cameFromCurrentUser)
        {
            return new InboundContext(this, transactionId, userId, cameFromCurrentUser);
        }

        private OutboundContext CreateOutboundContext(bool isInitializingModel)
        {
            return new OutboundContext(this, isInitializingModel);
        }

        /// <summary>
        /// Each direction has its own lock object, so compiling one stylesheet does not block first
        /// use of the other.
        /// </summary>
        private static object __inboundGuard = new object();
        private static object __outboundGuard = new object();

        private static XslCompiledTransform __inboundCompiledTransform;
        private static XslCompiledTransform __outboundCompiledTransform;

        #endregion
        
        #region Parameter Names
	        const string BaseNamespaceUri = "http://schemas.elnerex.com/Denali/Base/2006";
        const string InboundBaseNamespaceUri = "http://schemas.elnerex.com/Denali/InboundBase/2006";
        const string OutboundBaseNamespaceUri = "http://schemas.elnerex.com/Denali/OutboundBase/2006";

	    const string ParentIdParameterName = "ParentId";
	    const string IgnoreMessageParameterName = "IgnoreMessage";
        const string MutedParameterName = "Muted";
	    const string RootIdParameterName = "RootId";
	    const string CurrentUserIdParameterName = "CurrentUserId";
	    const string MakeDocumentNewParameterName = "MakeDocumentNew";
	    const string MaximalDescriptionLengthParameterName = "MaximalDescriptionLength";
	    const int MaximalDescriptionLength = 64;
        #endregion

        #region Private data : Identity
        private string _documentGuid = null;
        private Guid _objectId = Guid.Empty;
        #endregion

        #region Private data : State
        /// <summary>
        /// Only stored and returned here; the code shown never reads this flag.
        /// </summary>
        private bool _revertHappened = false;
		#endregion

        #region Private data : Managers
        private ICacheManager _cacheManager = null;
       #endregion

        #region Private data : Transformations
        /// <summary>
        /// Replaced only through ResetModel, which carries the version number forward.
        /// </summary>
        private Model _dataModel = null;
	    private List<string> _usedHashes = new List<string>();
	    /// <summary>
	    /// Filled by DoInboundTransform and read by IsKnownInboundTransform; it grows for the whole
	    /// life of the channel.
	    /// </summary>
	    private List<string> _knownInboundTransformIds = new List<string>();

        #endregion

        private static Dictionary<string, PropertyContext> __customAttributeContexts = new Dictionary<string, PropertyContext>();
    }
}
