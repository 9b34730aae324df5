/*
 * Copies an XML stream node by node. Any element that carries the external binary location
 * attribute in the MindManager application namespace has that reference replaced by the referenced
 * file's bytes, written inline as base64. Other nodes go through WriteShallowNode unchanged. The
 * loop starts on the reader's current node and runs until the reader has no more nodes.
 */
using System;
using System.IO;
using System.Xml;
using Elnerex.IO.Log;

namespace Elnerex.Wildcat.AceClient.Transformations.Xml
{
    internal class BinaryInjectionDenaliXmlWriter : FilteringXmlWriter
    {
        internal BinaryInjectionDenaliXmlWriter(XmlWriter writer)
            : base(writer) { }

        public override void WriteNode( XmlReader reader, bool defattr )
        {
            do
            {
                string externalLocation = null;
                if( string.IsNullOrEmpty( externalLocation = reader.GetAttribute( ExternalBinaryLocationAttributeName, "http://schemas.elnerex.com/MindManager/Application/2003" ) ) )
                {
                    WriteShallowNode( reader );
                }
                else
                {
                    // The element is rebuilt by hand so the location attribute can be left out
                    // while every other attribute is copied.
                    Writer.WriteStartElement( reader.Prefix, reader.LocalName, reader.NamespaceURI );

                    while( reader.MoveToNextAttribute() )
                    {
                        // Matching here is on local name only, so an attribute with that name is
                        // dropped whatever its namespace.
                        if( reader.LocalName != ExternalBinaryLocationAttributeName )
                        {
                            Writer.WriteAttributeString( reader.Prefix, reader.LocalName, reader.NamespaceURI, reader.Value );
                        }
                    }

                    try
                    {
                        byte[] bytes;

                        try
                        {
                            // The whole file is read into one buffer sized from the file's length.
                            int size = (int)new FileInfo( externalLocation ).Length;
                            bytes = new byte[ size ];
                            using (FileStream file = File.Open(externalLocation, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                file.Read( bytes, 0, size );
                                file.Close();
                            }
                        }
                        catch( Exception e )
                        {
                            // If the file can't be read, the error is logged and the element is
                            // still written, with empty content.
                            bytes = new byte[ 0 ];
                            ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Error, "Exception: " + e.Message + " when injecting binary: " + externalLocation, "XSLT", "BinaryInjectionDenaliXmlWriter.WriteNode"));
                        }

                        // For example, a 3-byte file becomes 4 base64 characters of element text.
                        Writer.WriteBase64( bytes, 0, bytes.Length );
                    }
                    catch( Exception e )
                    {
                        ClientLogManager.LogWriter.Log(LogLevel.Error, "XSLT", () => LogFormatter.LogWithDescription(LogLevel.Error, "Exception: " + e.Message + " when writing base64 binary: " + externalLocation, "XSLT", "BinaryInjectionDenaliXmlWriter.WriteNode"));
                    }
                    finally
                    {
                        // This runs even when writing fails, so every start element written above
                        // gets its end and the output stays balanced.
                        Writer.WriteEndElement( );
                    }
                }
            } while( reader.Read() );
        }
    }
}
