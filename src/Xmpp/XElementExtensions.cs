/*
 * Provides two XML helpers: GetAttribute returns an attribute's value, or an empty string when it
 * is missing, so callers compare against empty rather than null. FilterByLocalName keeps elements
 * whose local name matches, in any namespace.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal static class XElementExtensions
    {
        public static string GetAttribute(this XElement xElement, XName name)
        {
            XAttribute attribute = xElement.Attribute(name);

            return attribute == null ? string.Empty : attribute.Value;
        }

        public static IEnumerable<XElement> FilterByLocalName(this IEnumerable<XElement> source, string localName)
        {
            return source.Where(item => item.Name.LocalName == localName);
        }
    }
}
