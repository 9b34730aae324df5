/*
 * Three cache availability levels: None, Local and Global.
 */
namespace Elnerex.Wildcat.AceClient.Transformations.Xml.Schema
{
    public enum CacheAvailability
    {
        None,
        Local,
        Global
    }
}
