/*
 * Rule identifiers as lower-case hyphenated strings, grouped by attack family: SQL injection,
 * command injection, reflected XSS, path traversal, method tampering, XXE, untrusted
 * deserialization and file upload. Being const, each value is copied into calling code when it
 * compiles, so changing one needs callers rebuilt.
 */
namespace DalteNo.Policy
{
    public static class ProtectRuleIds
    {

        /// <summary>
        /// The four semantic SQL injection checks extend the sql-injection prefix with a -semantic-
        /// part.
        /// </summary>
        public const string SqlInjection = "sql-injection";
        public const string SqlInjectionSemanticChaining = "sql-injection-semantic-chaining";
        public const string SqlInjectionSemanticDangerousFunctions = "sql-injection-semantic-dangerous-functions";
        public const string SqlInjectionSemanticSuspiciousUnions = "sql-injection-semantic-suspicious-unions";
        public const string SqlInjectionSemanticTautologies = "sql-injection-semantic-tautologies";

        /// <summary>
        /// Two command injection ids carry -semantic-, while the backdoors id uses -command-
        /// instead.
        /// </summary>
        public const string CmdInjection = "cmd-injection";
        public const string CmdInjectionChainedCommands = "cmd-injection-semantic-chained-commands";
        public const string CmdInjectionDangerousPaths = "cmd-injection-semantic-dangerous-paths";
        public const string CmdInjectionCommandsBackdoors = "cmd-injection-command-backdoors";

        public const string XSS = "reflected-xss";

        /// <summary>
        /// Path traversal has two separate ids, one with a -12 suffix, beside two path resolution
        /// ids.
        /// </summary>
        public const string PathTraversal1 = "path-traversal";
        public const string PathTraversal2 = "path-traversal-12";
        public const string PathResolution = "path-resolution";
        public const string FileInfoPathResolution = "file-info-path-resolution";
        public const string PathTraversalFileSecurityBypass = "path-traversal-semantic-file-security-bypass";

        public const string MethodTampering = "method-tampering";

        /// <summary>
        /// Besides the xxe rule id, events mark XML reads and the start and end of DTD parsing,
        /// with a separate async end.
        /// </summary>
        public const string Xxe = "xxe";
        public const string XxeXmlReadEvent = "xxe-read";
        public const string XxeDtdParseStartEvent = "xxe-dtd-start";
        public const string XxeDtdParseEndEvent = "xxe-dtd-end";
        public const string XxeDtdParseEndEventAsync = "xxe-dtd-end-async";

        /// <summary>
        /// Each deserialization id after the rule id names one serializer and starts with des-.
        /// </summary>
        public const string UntrustedDeserialization = "untrusted-deserialization";
        public const string DeserializationJsonNet = "des-json-net";
        public const string DeserializationBinary = "des-binary";
        public const string DeserializationXml = "des-xml";
        public const string DeserializationDataContract = "des-data-contract";
        public const string DeserializationNetDataContract = "des-net-data-contract";
        public const string DeserializationJavaScriptResolve = "des-javascript-resolve";
        public const string DeserializationJavaScriptDirect = "des-javascript-direct";
        public const string DeserializationSoapFormatter = "des-soap"; //NOSONAR

        public const string UnsafeFileUpload = "unsafe-file-upload";
        public const string TelerikUpload = "telerik-upload";
    }
}
