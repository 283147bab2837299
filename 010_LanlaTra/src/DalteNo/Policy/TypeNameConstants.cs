/*
 * Namespace-qualified .NET type names held as string constants, covering primitives, arrays, text
 * builders, streams, HTTP clients, encoding, XML, file, cancellation and web request types.
 */
namespace DalteNo.Policy
{
    // These are the .NET 'friendly' names, as opposed to MetadataName, which can be separately configured
    public static class TypeNameConstants
    {
        public const string StringTypeName = "System.String";

        /// <summary>
        /// Unlike the other entries this is the C# keyword rather than a namespace-qualified name,
        /// so it matches only text spelled void.
        /// </summary>
        public const string VoidTypeName = "void";

        public const string Int32TypeName = "System.Int32";

        public const string BooleanTypeName = "System.Boolean";

        public const string DateTimeTypeName = "System.DateTime";

        public const string NameValueCollectionTypeName = "System.Collections.Specialized.NameValueCollection";

        public const string StreamTypeName = "System.IO.Stream";

        public const string UriTypeName = "System.Uri";

        /// <summary>
        /// Array types carry a [] suffix after the element type name, the form reflection uses for
        /// full names.
        /// </summary>
        public const string ByteArrayTypeName = "System.Byte[]";

        public const string CharArrayTypeName = "System.Char[]";

        public const string StringArrayType = "System.String[]";

        public const string StringBuilderTypeName = "System.Text.StringBuilder";
        
        public const string ValueStringBuilderTypeName = "System.Text.ValueStringBuilder";

        public const string SystemObject = "System.Object";

        public const string SystemNetWebClient = "System.Net.WebClient";

        public const string SystemNetHttpHttpClient = "System.Net.Http.HttpClient";
        
        public const string SystemTextEncoding = "System.Text.Encoding";

        public const string SystemXmlXmlReader = "System.Xml.XmlReader";

        public const string SystemIOFile = "System.IO.File";

        public const string SystemThreadingCancellationToken = "System.Threading.CancellationToken";

        public const string SystemWebHttpRequest = "System.Web.HttpRequest";
    }
}
