/*
 * Three log categories; the transaction manager tags its entries with Com or Xmpp.
 */
namespace Elnerex.Wildcat.AceClient.Xmpp
{
    internal enum AceClientLogCategory
    {
        Com,
        Xslt,
        Xmpp
    }
}
