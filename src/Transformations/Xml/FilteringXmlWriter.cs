/*
 * Wraps another XmlWriter and forwards every write, property and lookup to it unchanged, so a
 * subclass overrides only the calls it wants to change or drop. WriteShallowNode copies just the
 * node a reader is currently on, which lets a reader-driven copy skip or rewrite single nodes.
 * Element starts and ends are separate nodes, so the caller advances the reader and lets each end
 * tag close its element.
 */
using System.Xml;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
    /// <summary>
    /// An XmlWriter that forwards everything to the writer it wraps. Subclasses filter nodes by
    /// overriding members and copying single nodes with WriteShallowNode.
    /// </summary>
    internal class FilteringXmlWriter : XmlWriter
    {
        protected const string ExternalBinaryLocationAttributeName = "ExternalBinaryLocation";

        /// <summary>
        /// Stores the wrapped writer that every member below delegates to.
        /// </summary>
        internal FilteringXmlWriter(XmlWriter writer)
        {
            Writer = writer;
        }

        /// <summary>
        /// Set only by the constructor. A subclass writing to Writer directly bypasses its own
        /// overrides.
        /// </summary>
        protected XmlWriter Writer { get; private set; }

        /// <summary>
        /// Copies only the reader's current node: a start tag with its attributes (closed at once
        /// when empty), text, CDATA, whitespace, a comment, a processing instruction or an end tag.
        /// </summary>
        protected void WriteShallowNode(XmlReader reader)
        {
            // Node types not listed here, such as Attribute, EndEntity or None, write nothing.
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    // Copies the reader's prefix and namespace, so the element keeps its qualified
                    // name.
                    Writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                    // Passing true also copies attributes the reader reports as defaults, not only
                    // those written in the source.
                    Writer.WriteAttributes(reader, true);
                    // An empty element such as <a/> produces no EndElement node, so it has to be
                    // closed here. Otherwise every later node would land inside it.
                    if (reader.IsEmptyElement)
                        Writer.WriteEndElement();
                    break;
                case XmlNodeType.Text:
                    Writer.WriteString(reader.Value);
                    break;
                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    Writer.WriteWhitespace(reader.Value);
                    break;
                case XmlNodeType.CDATA:
                    Writer.WriteCData(reader.Value);
                    break;
                case XmlNodeType.EntityReference:
                    Writer.WriteEntityRef(reader.Name);
                    break;
                // An XML declaration is copied as a processing instruction named xml, with the
                // reader's Value, for example version="1.0", as its text.
                case XmlNodeType.XmlDeclaration:
                case XmlNodeType.ProcessingInstruction:
                    Writer.WriteProcessingInstruction(reader.Name, reader.Value);
                    break;
                case XmlNodeType.DocumentType:
                    // The public and system ids come from the reader's PUBLIC and SYSTEM
                    // pseudo-attributes, and the internal subset comes from Value. A missing id is
                    // passed as null.
                    Writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), reader.GetAttribute("SYSTEM"), reader.Value);
                    break;
                case XmlNodeType.Comment:
                    Writer.WriteComment(reader.Value);
                    break;
                case XmlNodeType.EndElement:
                    // Always writes a full end tag, so <a></a> in the input stays <a></a> rather
                    // than becoming <a />.
                    Writer.WriteFullEndElement();
                    break;
            }
        }

        /// <summary>
        /// State, settings, xml:lang and xml:space are all reported from the wrapped writer, not
        /// tracked here.
        /// </summary>
        public override WriteState WriteState { get { return Writer.WriteState; } }
        public override XmlWriterSettings Settings { get { return Writer.Settings; } }
        public override string XmlLang { get { return Writer.XmlLang; } }
        public override XmlSpace XmlSpace { get { return Writer.XmlSpace; } }

        /// <summary>
        /// Each override from here on passes its call straight through, so overriding one changes
        /// only that kind of output.
        /// </summary>
        public override void WriteStartDocument() { Writer.WriteStartDocument(); }
        public override void WriteStartDocument(bool standalone) { Writer.WriteStartDocument(standalone); }
        public override void WriteEndDocument() { Writer.WriteEndDocument(); }
        public override void WriteDocType(string name, string pubid, string sysid, string subset) { Writer.WriteDocType(name, pubid, sysid, subset); }
        public override void WriteStartElement(string prefix, string localName, string ns) { Writer.WriteStartElement(prefix, localName, ns); }
        public override void WriteEndElement() { Writer.WriteEndElement(); }
        public override void WriteFullEndElement() { Writer.WriteFullEndElement(); }
        public override void WriteStartAttribute(string prefix, string localName, string ns) { Writer.WriteStartAttribute(prefix, localName, ns); }
        public override void WriteEndAttribute() { Writer.WriteEndAttribute(); }
        public override void WriteCData(string text) { Writer.WriteCData(text); }
        public override void WriteComment(string text) { Writer.WriteComment(text); }
        public override void WriteProcessingInstruction(string name, string text) { Writer.WriteProcessingInstruction(name, text); }
        public override void WriteEntityRef(string name) { Writer.WriteEntityRef(name); }
        public override void WriteCharEntity(char ch) { Writer.WriteCharEntity(ch); }
        public override void WriteWhitespace(string ws) { Writer.WriteWhitespace(ws); }
        public override void WriteString(string text) { Writer.WriteString(text); }
        public override void WriteSurrogateCharEntity(char lowChar, char highChar) { Writer.WriteSurrogateCharEntity(lowChar, highChar); }
        public override void WriteChars(char[] buffer, int index, int count) { Writer.WriteChars(buffer, index, count); }
        public override void WriteRaw(char[] buffer, int index, int count) { Writer.WriteRaw(buffer, index, count); }
        public override void WriteRaw(string data) { Writer.WriteRaw(data); }
        public override void WriteBase64(byte[] buffer, int index, int count) { Writer.WriteBase64(buffer, index, count); }
        public override void Flush() { Writer.Flush(); }
        public override string LookupPrefix(string ns) { return Writer.LookupPrefix(ns); }

        /// <summary>
        /// Closing the wrapper also closes the wrapped writer.
        /// </summary>
        public override void Close() { Writer.Close(); }
    }
}
