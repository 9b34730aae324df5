/*
 * Declares the COM-visible transformation manager contract, reached through IUnknown under a fixed
 * GUID. It loads schemas, sets a binary directory, and sets up or tears down a transformation
 * model for each document guid. An internal interface hands out the cache host and the schema
 * cache.
 */
using Elnerex.Wildcat.AceClient.Transformations.Xml.Schema;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Elnerex.Wildcat.AceClient.Transformations
{
    [GuidAttribute("FC5077CF-6ECD-4753-AA6B-632D7A0FE687")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    [SuppressMessage( "Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible" )]
    [SuppressMessage( "Microsoft.Design", "CA1038:EnumeratorsShouldBeStronglyTyped" )]
    [ComVisible(true)]
    public interface ITransformationManager
    {
        void InitializeSchemas();

        void AddSchema(byte[] schemaBytes);

        void SetBinaryDirectory(string directory);
        
        bool InitializeTransformationModel(string mapPath, string documentGuid);

        void UninitializeTransformationModel(string documentGuid);
    }

    internal interface ICacheManager
    {
        CacheHost CacheHost { get; }
        SchemaCache SchemaCache { get; }
    }
}
