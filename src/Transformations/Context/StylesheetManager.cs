using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using System.Net;

namespace Elnerex.Wildcat.AceClient.Transformations.Context
{
    /// <summary>
    /// This is the XMLResolver Wildcat uses to find base stylesheets.
    /// </summary>
    class StylesheetManager : XmlResolver
    {
        /// <summary>
        /// Resource names are prefix plus file name, e.g.
        /// "Elnerex.Wildcat.AceClient.Transformations.Xsl.Base.xslt".
        /// </summary>
        private static string TransformationsPrefix = "Elnerex.Wildcat.AceClient.Transformations.Xsl.";
        private static string BaseStylesheetName = "Base.xslt";
        private static string InboundBaseStylesheetName = "InboundBase.xslt";
        private static string OutboundBaseStylesheetName = "OutboundBase.xslt";

        private Assembly _callingAssembly = null;

        #region members and methods for looking up URIs by stylesheet name
        /// <summary>
        /// Static and shared by all instances; filled once by Initialize and never changed after.
        /// </summary>
        static Dictionary<string, Uri> __urisByLookupString = null;
        static Dictionary<Uri, string> __stylesheetsByUri = null;
        private static bool _initialized = false;

        internal static string BaseUriString
        {
            get { return "http://schemas.elnerex.com/Denali/Base/2006"; }
        }

        internal static string InboundBaseUriString
        {
            get { return "http://schemas.elnerex.com/Denali/InboundBase/2006"; }
        }

        internal static string OutboundBaseUriString
        {
            get { return "http://schemas.elnerex.com/Denali/OutboundBase/2006"; }
        }

        internal static string BaseStylesheetResourceId
        {
            get { return TransformationsPrefix + BaseStylesheetName; }
        }

        internal static string InboundBaseStylesheetResourceId
        {
            get { return TransformationsPrefix + InboundBaseStylesheetName; }
        }

        internal static string OutboundBaseStylesheetResourceId
        {
            get { return TransformationsPrefix + OutboundBaseStylesheetName; }
        }


        /// <param name="assembly">probably calling assembly (to resolve base stylesheets)</param>
        internal StylesheetManager(Assembly assembly)
        {
            _callingAssembly = assembly;
            Initialize();
        }

        private static void Initialize()
        {
            // Guard so a later instance does not add the keys again, which Dictionary.Add would
            // reject with ArgumentException.
            if (!_initialized)
            {
                __urisByLookupString = new Dictionary<string, Uri>();
                __stylesheetsByUri = new Dictionary<Uri, string>();

                Uri baseUri = new Uri(BaseUriString);
                Uri inboundBaseUri = new Uri(InboundBaseUriString);
                Uri outboundBaseUri = new Uri(OutboundBaseUriString);

                __urisByLookupString.Add(BaseStylesheetName, baseUri);
                __urisByLookupString.Add(InboundBaseStylesheetName, inboundBaseUri);
                __urisByLookupString.Add(OutboundBaseStylesheetName, outboundBaseUri);

                __stylesheetsByUri.Add(baseUri, BaseStylesheetResourceId);
                __stylesheetsByUri.Add(inboundBaseUri, InboundBaseStylesheetResourceId);
                __stylesheetsByUri.Add(outboundBaseUri, OutboundBaseStylesheetResourceId);

                _initialized = true;
            }
        }
        #endregion
        
        /// <summary>
        /// Only the three base URIs yield a stream, read from the assembly given to the
        /// constructor; any other URI gives null.
        /// </summary>
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            if (__stylesheetsByUri.ContainsKey(absoluteUri))
            {
                return _callingAssembly.GetManifestResourceStream(__stylesheetsByUri[absoluteUri]);
            }
            return null;
        }

        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            // A bare name such as "Base.xslt" maps to its fixed URI whatever baseUri is, and
            // GetEntity then serves it.
            if (__urisByLookupString.ContainsKey(relativeUri))
            {
                return __urisByLookupString[relativeUri];
            }
            // We call this resolver when we process our base stylesheet.  It's trying to resolve (as an example)
            // the path "../../Xmpp/Base.xslt", eventually trying to resolve the absolute URI of the file.
            // Apparently it relies on our GetEntity returning a valid stream of some non-null value even though the URI passed in
            // is utterly meaningless to use and being overriden.  Basically we need base.xslt to be findable, so that when it
            // imports (include?) the FrameworkStylesheet, it's findable.
            return base.ResolveUri(baseUri, relativeUri);
        }

        public override System.Net.ICredentials Credentials
        {
            // Credentials are ignored, as entities come only from embedded resources.
            set { }
        }
    }
}
