using ProtoBuf;

namespace DalteNo.Policy
{
    /// <summary>
    /// Rule IDs 
    /// </summary>
    public static class ProtectRuleIds
    {
        /// <summary>
        /// SQL injection rule
        /// </summary>
        public const string SqlInjection = "sql-injection";

        /// <summary>
        /// SQL injection semantic chaining rule
        /// </summary>
        public const string SqlInjectionSemanticChaining = "sql-injection-semantic-chaining";

        /// <summary>
        /// SQL Injection dangerous function rule
        /// </summary>
        public const string SqlInjectionSemanticDangerousFunctions = "sql-injection-semantic-dangerous-functions";

        // "SQL Injection semantic union rule
        public const string SqlInjectionSemanticSuspiciousUnions = "sql-injection-semantic-suspicious-unions";

        /// <summary>
        /// SQL Injection tautology rule
        /// </summary>
        public const string SqlInjectionSemanticTautologies = "sql-injection-semantic-tautologies";

        /// <summary>
        /// Command injection rule
        /// </summary>
        public const string CmdInjection = "cmd-injection";
        
        /// <summary>
        /// Command injection chained command rule
        /// </summary>
        public const string CmdInjectionChainedCommands = "cmd-injection-semantic-chained-commands";

        /// <summary>
        /// Command injection dangerous path rule
        /// </summary>
        public const string CmdInjectionDangerousPaths = "cmd-injection-semantic-dangerous-paths";

        /// <summary>
        /// Command injection backdoor rule
        /// </summary>
        public const string CmdInjectionCommandsBackdoors = "cmd-injection-command-backdoors";

        /// <summary>
        /// XSS rules
        /// </summary>
        public const string XSS = "reflected-xss";

        /// <summary>
        /// Path traversal rules
        /// </summary>
        public const string PathTraversal1 = "path-traversal";

        /// <summary>
        /// Path traversal rules
        /// </summary>
        public const string PathTraversal2 = "path-traversal-12";

        /// <summary>
        /// Path traversal semantic rule
        /// </summary>
        public const string PathTraversalFileSecurityBypass = "path-traversal-semantic-file-security-bypass";

        /// <summary>
        /// Method tampering rule
        /// </summary>
        public const string MethodTampering = "method-tampering";

        /// <summary>
        /// XXE rule
        /// </summary>
        public const string Xxe = "xxe";

        /// <summary>
        /// These identifiers label XXE parsing events, not protect rules reported on their own; the
        /// string values are what gets matched, so renaming a constant is safe but changing its
        /// value is not.
        /// </summary>
        public const string XxeXmlReadEvent = "xxe-read";

        public const string XxeDtdParseStartEvent = "xxe-dtd-start";

        public const string XxeDtdParseEndEvent = "xxe-dtd-end";

        public const string XxeClr2 = "xxe-dtd-clr2";

        /// <summary>
        /// Shares its string value with XxeDtdParseStartEvent, so code that compares strings cannot
        /// tell the two apart.
        /// </summary>
        public const string XxeDtdParseStartEventAsync = "xxe-dtd-start";
        
        /// <summary>
        /// Unlike the start event, this async end event has a value distinct from its synchronous
        /// counterpart.
        /// </summary>
        public const string XxeDtdParseEndEventAsync = "xxe-dtd-end-async";

        /// <summary>
        /// Parent rule for the des-* identifiers below, each of which names one deserializer
        /// family.
        /// </summary>
        public const string UntrustedDeserialization = "untrusted-deserialization";

        /// <summary>
        /// The des-* values are string keys; keep them unique across this class, since lookups
        /// compare the text only.
        /// </summary>
        public const string DeserializationJsonNet = "des-json-net";

        public const string DeserializationBinary = "des-binary";

        public const string DeserializationXml = "des-xml";

        public const string DeserializationDataContract = "des-data-contract";

        public const string DeserializationNetDataContract = "des-net-data-contract";

        public const string DeserializationJavaScript = "des-javascript";

        public const string DeserializationSoapFormatter = "des-soap";

        /// <summary>
        /// Unsafe File Uploads
        /// </summary>
        public const string UnsafeFileUpload = "unsafe-file-upload";

        // CSRF
        public const string Csrf = "csrf";
    }
}
