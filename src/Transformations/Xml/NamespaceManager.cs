/*
 * Resolves the XML namespace prefixes that the transformation code uses in XPath-style queries.
 * The static Manager property builds one shared XmlNamespaceManager on first read, then fills it
 * with fixed prefix-to-URI pairs. Later reads return that same instance, so every caller resolves
 * the same prefixes against one name table. Only the prefixes registered in
 * InitializeNamespaceManager can be resolved; the other constants are exposed for callers that
 * build names directly.
 */
using System.Xml;
using System.Xml.Schema;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
    internal sealed class NamespaceManager
    {
        /// <summary>
        /// The URI constants are internal so other classes can compare or build qualified names
        /// against the same strings the manager resolves.
        /// </summary>
        internal const string DenaliCoreNamespaceUri = "http://schemas.acme.example/Denali/Core/2005";
        internal const string DataModelNamespaceUri = "http://schemas.acme.example/Denali/Model/2005";
        internal const string DataModelExtensionNamespaceUri = "http://schemas.acme.example/Denali/ModelExtension/2009";

        internal const string DeltaNamespaceUri = "http://schemas.acme.example/MindManager/Delta/2003";
        internal const string ApplicationNamespaceUri = "http://schemas.acme.example/MindManager/Application/2003";
        internal const string MmCoreNamespaceUri = "http://schemas.acme.example/MindManager/Core/2003";
        internal const string MessageQualityNamespaceURI = "http://schemas.acme.example/Denali/MessageQuality/2005";
        internal const string SoapEnvelopeNamespaceURI = "http://www.w3.org/2003/05/soap-envelope";
        internal const string WebServicesAddressingNamespaceURI = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        internal const string XsiNamespaceURI = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Prefixes stay private because they only matter inside the manager; a query string such
        /// as "m:Topic" must use these exact letters to resolve.
        /// </summary>
        private const string CoreNamespacePrefix = "c";
        private const string DataModelNamespacePrefix = "m";
        private const string DataModelExtensionNamespacePrefix = "mx";

        private const string DeltaNamespacePrefix = "dlt";
        private const string ApplicationNamespacePrefix = "ap";
        private const string MessageQualityNamespacePrefix = "mq";
        private const string SoapEnvelopeNamespacePrefix = "soap";
        private const string EnvelopeNamespacePrefix = "env";
        private const string WebServicesAddressingNamespacePrefix = "wsa";
        private const string XsiNamespacePrefix = "xsi";

        /// <summary>
        /// Stays null until the first read of Manager, which fills it once and keeps it for the
        /// life of the process.
        /// </summary>
        private static XmlNamespaceManager __namespaceManager;
        internal static XmlNamespaceManager Manager
        {
            get
            {
                // Lazy creation: the first access builds and registers everything, and any later
                // access skips straight to the return.
                if (__namespaceManager == null)
                {
                    __namespaceManager = new XmlNamespaceManager(new NameTable());
                    InitializeNamespaceManager(ref __namespaceManager);
                }
                return __namespaceManager;
            }
        }

        /// <summary>
        /// Registers each prefix once; AddNamespace binds the prefix in the manager's current
        /// scope, so lookups by prefix return the URI given here.
        /// </summary>
        private static void InitializeNamespaceManager(ref XmlNamespaceManager xmlNamespaceManager)
        {
            xmlNamespaceManager.AddNamespace(CoreNamespacePrefix, DenaliCoreNamespaceUri);
            xmlNamespaceManager.AddNamespace(DataModelNamespacePrefix, DataModelNamespaceUri);
            xmlNamespaceManager.AddNamespace(DataModelExtensionNamespacePrefix, DataModelExtensionNamespaceUri);

            xmlNamespaceManager.AddNamespace(DeltaNamespacePrefix, DeltaNamespaceUri);
            xmlNamespaceManager.AddNamespace(ApplicationNamespacePrefix, ApplicationNamespaceUri);
            xmlNamespaceManager.AddNamespace(MessageQualityNamespacePrefix, MessageQualityNamespaceURI);
            xmlNamespaceManager.AddNamespace(SoapEnvelopeNamespacePrefix, SoapEnvelopeNamespaceURI);
            // "soap" and "env" both resolve to the SOAP envelope URI, so queries written with
            // either prefix select the same nodes.
            xmlNamespaceManager.AddNamespace(EnvelopeNamespacePrefix, SoapEnvelopeNamespaceURI);
            xmlNamespaceManager.AddNamespace(WebServicesAddressingNamespacePrefix, WebServicesAddressingNamespaceURI);
        }
    }
}
