/*
 * Holds the rule id strings for RASP rules: one id per protected category, plus finer ids for the
 * individual XXE hook points and deserializer kinds. Each value is const, so it is compiled into
 * every assembly that reads it, and changing one means rebuilding those callers.
 */
namespace DalteNo.Policy
{
    /// <summary>
    /// Rule Ids for RASP rules.
    /// </summary>
    public static class RaspRuleIds
    {
        // Sql Injection
        public const string SqlInjection = "sql-injection";

        // Command Injection
        public const string CmdInjection = "cmd-injection";

        // Xss
        public const string XSS = "reflected-xss";

        // Path traversal
        public const string PathTraversalRaspRule1 = "path-traversal";
        /// <summary>
        /// A second id in the path-traversal category, kept apart from the first by its suffix.
        /// </summary>
        public const string PathTraversalRaspRule2 = "path-traversal-12";

        // Method Tampering
        public const string MethodTampering = "method-tampering";

        // Xxe
        public const string Xxe = "xxe";

        /// <summary>
        /// Ids given to the individual XmlTextReaderImpl hooks that XxeSignatureSet builds,
        /// separate from the general Xxe id above.
        /// </summary>
        public const string XxeXmlReadEvent = "xxe-read";
        public const string XxeDtdParseStartEvent = "xxe-dtd-start";
        public const string XxeDtdParseEndEvent = "xxe-dtd-end";
        public const string XxeClr2 = "xxe-dtd-clr2";
        public const string XxeDtdParseStartEventAsync = "xxe-dtd-start";
        public const string XxeDtdParseEndEventAsync = "xxe-dtd-end-async";

        // Untrusted Deserialization
        public const string UntrustedDeserialization = "untrusted-deserialization";
        /// <summary>
        /// Per-deserializer ids, each made of the des- prefix plus a short name.
        /// UntrustedDeserialization above remains the category id.
        /// </summary>
        public const string DeserializationJsonNet = "des-json-net";
        public const string DeserializationBinary = "des-binary";
        public const string DeserializationXml = "des-xml";
        public const string DeserializationDataContract = "des-data-contract";
        public const string DeserializationNetDataContract = "des-net-data-contract";
        public const string DeserializationJavaScript = "des-javascript";
        public const string DeserializationSoapFormatter = "des-soap";

        // Unsafe File Upload
        public const string UnsafeFileUpload = "unsafe-file-upload";
    }
}
