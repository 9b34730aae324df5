/*
 * Represents one fixed XML attribute as a qualified name and value, and appends it to a
 * StringBuilder that holds hand-built XML text. Shared static instances cover the flag,
 * description, context, extract and namespace-declaration attributes, so callers append ready-made
 * attributes. The m and c prefixes in several names are bound by the namespace instances, which an
 * enclosing element must carry for the output to be valid namespaced XML.
 */
using System.Text;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
    internal class XmlStringAttribute
    {
        string _qualifiedName;
        string _value;
        internal XmlStringAttribute(string qualifiedName, string value)
        {
            _qualifiedName = qualifiedName;
            _value = value;
        }

        /// <summary>
        /// Writes a leading space before the name, so consecutive calls after an element name stay
        /// separated; for example Export yields ` m:Export="true"`. A null builder makes the call
        /// do nothing.
        /// </summary>
        internal void Write(StringBuilder builder)
        {
            if (builder != null)
            {
                builder.Append(string.Format(FormatString,_qualifiedName,_value));
            }
        }

        internal static XmlStringAttribute Export = new XmlStringAttribute("m:Export", "true");
        internal static XmlStringAttribute Mirror = new XmlStringAttribute("m:Mirror", "true");
        internal static XmlStringAttribute Timestamp = new XmlStringAttribute("m:Timestamped", "true");
        internal static XmlStringAttribute IgnoreIn = new XmlStringAttribute("m:IgnoreIn", "true");
        internal static XmlStringAttribute IgnoreOut = new XmlStringAttribute("m:IgnoreOut", "true");
        internal static XmlStringAttribute WithLock = new XmlStringAttribute("WithLock", "true");
        internal static XmlStringAttribute WithAccess = new XmlStringAttribute("WithAccess", "true");
        internal static XmlStringAttribute WithVersion = new XmlStringAttribute("WithVersion", "true");
        internal static XmlStringAttribute RefOnly = new XmlStringAttribute("m:RefOnly", "true");
        internal static XmlStringAttribute SIdAllocated = new XmlStringAttribute("SId", "allocated");
        internal static XmlStringAttribute TargetSIdAllocated = new XmlStringAttribute("m:TargetSId", "allocated");
        /// <summary>
        /// These instances share the name Description, so an element should get at most one of
        /// them, because XML forbids duplicate attributes.
        /// </summary>
        internal static XmlStringAttribute DescriptionRevert = new XmlStringAttribute("Description", "Revert");
        internal static XmlStringAttribute DescriptionDestroy = new XmlStringAttribute("Description", "Destroy");
        internal static XmlStringAttribute DescriptionPoll = new XmlStringAttribute("Description", "Poll");
        internal static XmlStringAttribute DescriptionNewWorkspace = new XmlStringAttribute("Description", "New Workspace");
        internal static XmlStringAttribute DescriptionCleanPrivate = new XmlStringAttribute("Description", "Clean Private");
        internal static XmlStringAttribute DescriptionCleanIsolated = new XmlStringAttribute("Description", "Clean Isolated");
        internal static XmlStringAttribute ContextPrivate = new XmlStringAttribute("m:Context", "private");
        internal static XmlStringAttribute ContextShared = new XmlStringAttribute("m:Context", "shared");
        internal static XmlStringAttribute ExtractNameName = new XmlStringAttribute("m:Extract", "c:NameName");
        internal static XmlStringAttribute WithExtractsNameName = new XmlStringAttribute("m:WithExtracts", "c:NameName");

        /// <summary>
        /// Static initializers run in textual order, so this is still null while the instances
        /// above are built. That does no harm, because only Write reads it, after type
        /// initialization has finished.
        /// </summary>
        static string FormatString = " {0}=\"{1}\"";
        internal static XmlStringAttribute ModelNamespace = new XmlStringAttribute("xmlns:m", "http://schemas.modeler.example/Denali/Model/2005");
        internal static XmlStringAttribute DefaultModelNamespace = new XmlStringAttribute("xmlns", "http://schemas.modeler.example/Denali/Model/2005");
        internal static XmlStringAttribute CoreNamespace = new XmlStringAttribute("xmlns:c", "http://schemas.modeler.example/Denali/Core/2005");
    }
}
