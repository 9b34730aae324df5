/*
 * Five property contexts, numbered 0 for Private through 4 for Isolated.
 */
namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    internal enum PropertyContext
    {
        Private,
        Active,
        Shared,
        Public,
        Isolated
    }
}
