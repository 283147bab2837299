using System;

namespace DalteNo.Policy
{
    /// <summary>
    /// Contains common type names that might be important based on the type of analysis performed against a method
    /// </summary>
    /// <remarks>
    /// These values are done as constants not using Type.FullName in order to tighten generation of policy
    /// files which are generated at the same time as the config file.  Using a constant forces the dependency
    /// of Common changes before policy generation can be done.
    /// </remarks>
    public static class TypeNameConstants
    {
        /// <summary>
        /// Full type names compared as plain text against method signatures in policy.
        /// </summary>
        public const string StringTypeName = "System.String";
        /// <summary>
        /// Written as the lowercase keyword, not System.Void, so it matches the way return types
        /// are written in policy signatures.
        /// </summary>
        public const string VoidTypeName = "void";
        public const string Int32TypeName = "System.Int32";
        public const string BooleanTypeName = "System.Boolean";
        public const string DateTimeTypeName = "System.DateTime";
        public const string NameValueCollectionTypeName = "System.Collections.Specialized.NameValueCollection";
        public const string StreamTypeName = "System.IO.Stream";
        public const string UriTypeName = "System.Uri";
        /// <summary>
        /// Array types keep the [] suffix, as Type.FullName writes them.
        /// </summary>
        public const string ByteArrayTypeName = "System.Byte[]";
        public const string CharArrayTypeName = "System.Char[]";
        /// <summary>
        /// Named without the TypeName suffix that the other constants use.
        /// </summary>
        public const string StringArrayType = "System.String[]";
        public const string StringBuilderTypeName = "System.Text.StringBuilder";
    }
}
