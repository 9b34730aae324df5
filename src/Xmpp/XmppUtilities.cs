/*
 * Writes the error element of an IQ as XML text, or returns an empty string when the IQ has no
 * error.
 */
using System.IO;
using System.Xml;
using Matrix.Xmpp;
using Matrix.Xmpp.PubSub;
using Matrix.Xmpp.Client;

namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal static class XmppUtilities
    {
        internal static string GetErrorTextFromIqError(Iq iq)
        {
            string errText = string.Empty;
            if (iq.Error != null)
            {
                StringWriter writer = new StringWriter();
                XmlWriter xmlWriter = XmlWriter.Create(writer);
                iq.Error.WriteTo(xmlWriter);
                // Closing flushes the XmlWriter into the StringWriter; reading the text earlier
                // could miss buffered output.
                xmlWriter.Close();
                errText = writer.ToString();
            }
            return errText;
        }
    }
}
