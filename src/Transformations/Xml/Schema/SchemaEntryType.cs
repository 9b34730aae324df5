/*
 * Eight internal kinds of schema entry, numbered by declaration order from Link as 0 to Attribute
 * as 7.
 */
namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    internal enum SchemaEntryType
    {
        Link,
        SingleObjectContainer,
        ObjectsContainer,
        Group,
        Value,
        SimpleElement,
        AbstractElement,
        Attribute
    }
}
