/*
 * CLR type names kept as string constants for building and matching method signatures.
 */
namespace DalteNo.Policy
{

    /// <summary>
    /// Constants for Type Names and Method Signature Names for TN
    /// </summary>
    public static class TypeNameConstants
    {
        public const string StringTypeName = "System.String";
        /// <summary>
        /// This is the lowercase C# keyword, not a CLR full name like the other entries;
        /// typeof(void).FullName would give System.Void.
        /// </summary>
        public const string VoidTypeName = "void";
        public const string Int32TypeName = "System.Int32";
        public const string BooleanTypeName = "System.Boolean";
        public const string DateTimeTypeName = "System.DateTime";
        public const string NameValueCollectionTypeName = "System.Collections.Specialized.NameValueCollection";
        public const string StreamTypeName = "System.IO.Stream";
        public const string UriTypeName = "System.Uri";
        /// <summary>
        /// Array entries use the reflection full-name form with a [] suffix, as Type.FullName
        /// reports it.
        /// </summary>
        public const string ByteArrayTypeName = "System.Byte[]";
        public const string CharArrayTypeName = "System.Char[]";
        public const string StringArrayType = "System.String[]";
        public const string StringBuilderTypeName = "System.Text.StringBuilder";
    }
}
