using System.Collections.Generic;
using System.Xml;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
    /// <summary>
    /// used to ensure only one instance of an XmlQualifiedName gets created
    /// </summary>
    internal static class XmlQNameFactory
    {
        /// <summary>
        /// Returns the same instance for every call with an equal (ns, localName) pair, so callers
        /// can compare by reference as well as by Equals. A null ns or localName throws, because
        /// both are used as Dictionary keys.
        /// </summary>
        internal static XmlQualifiedName GetXmlQualifiedName(string localName, string ns)
        {
            // Names are grouped by namespace first, so each namespace gets its own inner table the
            // first time it is seen.
            if (!_qualifiedNames.ContainsKey(ns))
                _qualifiedNames.Add(ns, new Dictionary<string, XmlQualifiedName>());

            XmlQualifiedName result;
            if (!_qualifiedNames[ns].TryGetValue(localName, out result))
            {
                result = new XmlQualifiedName(localName, ns);
                _qualifiedNames[ns].Add(localName, result);
            }
            
            return result;
        }

        /// <summary>
        /// Qualifies the name with the Application namespace, as outbound binding does.
        /// </summary>
        internal static XmlQualifiedName GetXmlQualifiedName(string localName)
        {
            return GetXmlQualifiedName(localName, ApplicationNamespace);
        }

        internal const string ApplicationNamespace = "http://schemas.elnerex.com/MindManager/Application/2003";

        private static Dictionary<string, Dictionary<string, XmlQualifiedName>> _qualifiedNames =
            new Dictionary<string, Dictionary<string, XmlQualifiedName>>();
    }
}
