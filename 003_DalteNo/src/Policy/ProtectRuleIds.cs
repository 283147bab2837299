/*
 * Protect rule identifiers as string constants; the first group matches the rule segment of the
 * protect.rules.<id>.mode keys in the configuration key classes, such as "sql-injection" and
 * "cmd-injection". As const strings they are compiled into each referencing assembly.
 */
namespace DalteNo.Policy
{
    public static class ProtectRuleIds
    {
        public const string SqlInjection = "sql-injection";

        public const string CmdInjection = "cmd-injection";

        public const string XSS = "reflected-xss";

        public const string PathTraversal1 = "path-traversal";

        public const string PathTraversal2 = "path-traversal-12";

        public const string MethodTampering = "method-tampering";

        public const string Xxe = "xxe";

        /// <summary>
        /// The xxe-prefixed values from here on do not appear as segments in the protect.rules
        /// configuration keys; only "xxe" does.
        /// </summary>
        public const string XxeXmlReadEvent = "xxe-read";

        public const string XxeDtdParseStartEvent = "xxe-dtd-start";

        public const string XxeDtdParseEndEvent = "xxe-dtd-end";

        public const string XxeClr2 = "xxe-dtd-clr2";

        public const string XxeDtdParseStartEventAsync = "xxe-dtd-start";

        public const string XxeDtdParseEndEventAsync = "xxe-dtd-end-async";

        public const string UntrustedDeserialization = "untrusted-deserialization";

        /// <summary>
        /// Likewise the des- values are separate from "untrusted-deserialization", the segment used
        /// in protect.rules.untrusted-deserialization.mode.
        /// </summary>
        public const string DeserializationJsonNet = "des-json-net";

        public const string DeserializationBinary = "des-binary";

        public const string DeserializationXml = "des-xml";

        public const string DeserializationDataContract = "des-data-contract";

        public const string DeserializationNetDataContract = "des-net-data-contract";

        public const string DeserializationJavaScript = "des-javascript";

        public const string DeserializationSoapFormatter = "des-soap";

        public const string UnsafeFileUpload = "unsafe-file-upload";

        public const string Csrf = "csrf";
    }
}
