/*
 * Three particle kinds for schema types: sequential element, choice and any.
 */
namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    internal enum SchemaTypeParticleType
    {
        SequentialElement,
        Choice,
        Any
    }
}
