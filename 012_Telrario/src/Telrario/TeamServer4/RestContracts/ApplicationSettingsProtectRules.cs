/*
 * Binds the "rules" object of the protect settings to one property per JSON key, so
 * Newtonsoft.Json can fill each rule's ProtectRuleConfiguration by name. All sixty properties
 * share that one type, and the class has no logic of its own. A key the payload omits leaves its
 * property null, and under default settings a key not listed here is dropped on read. Code that
 * reads a rule must therefore check for null before use.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// Reached through ApplicationSettingsProtect.Rules, so a null Rules there means none of these
    /// properties can be read.
    /// </summary>
    public class ApplicationSettingsProtectRules
    {
        /// <summary>
        /// The JsonProperty string, not the property name, is what must match the payload: renaming
        /// the C# property is harmless, but changing "cmd-injection" would stop this rule from
        /// being read or written.
        /// </summary>
        [JsonProperty("cmd-injection")]
        public ProtectRuleConfiguration CmdInjection { get; set; }

        [JsonProperty("csrf")]
        public ProtectRuleConfiguration Csrf { get; set; }

        /// <summary>
        /// CVE keys keep their hyphens on the wire while the property name drops them, so
        /// "cve-2006-5750" becomes Cve20065750.
        /// </summary>
        [JsonProperty("cve-2006-5750")]
        public ProtectRuleConfiguration Cve20065750 { get; set; }

        [JsonProperty("cve-2010-1622")]
        public ProtectRuleConfiguration Cve20101622 { get; set; }

        [JsonProperty("cve-2010-2227")]
        public ProtectRuleConfiguration Cve20102227 { get; set; }

        [JsonProperty("cve-2010-4467")]
        public ProtectRuleConfiguration Cve20104467 { get; set; }

        [JsonProperty("cve-2011-2730")]
        public ProtectRuleConfiguration Cve20112730 { get; set; }

        [JsonProperty("cve-2011-2732")]
        public ProtectRuleConfiguration Cve20112732 { get; set; }

        [JsonProperty("cve-2013-2251")]
        public ProtectRuleConfiguration Cve20132251 { get; set; }

        [JsonProperty("cve-2014-0112")]
        public ProtectRuleConfiguration Cve20140112 { get; set; }

        [JsonProperty("cve-2014-0114")]
        public ProtectRuleConfiguration Cve20140114 { get; set; }

        [JsonProperty("cve-2014-0116")]
        public ProtectRuleConfiguration Cve20140116 { get; set; }

        [JsonProperty("cve-2016-3081")]
        public ProtectRuleConfiguration Cve20163081 { get; set; }

        [JsonProperty("cve-2016-3082")]
        public ProtectRuleConfiguration Cve20163082 { get; set; }

        [JsonProperty("cve-2016-4438")]
        public ProtectRuleConfiguration Cve20164438 { get; set; }

        [JsonProperty("cve-2017-0898")]
        public ProtectRuleConfiguration Cve20170898 { get; set; }

        /// <summary>
        /// Members run in ordinal order of their keys, which is why "cve-2017-12616" sits before
        /// "cve-2017-5638": comparing character by character, '1' sorts before '5'.
        /// </summary>
        [JsonProperty("cve-2017-12616")]
        public ProtectRuleConfiguration Cve201712616 { get; set; }

        [JsonProperty("cve-2017-12617")]
        public ProtectRuleConfiguration Cve201712617 { get; set; }

        [JsonProperty("cve-2017-14033")]
        public ProtectRuleConfiguration Cve201714033 { get; set; }

        [JsonProperty("cve-2017-14064")]
        public ProtectRuleConfiguration Cve201714064 { get; set; }

        [JsonProperty("cve-2017-17405")]
        public ProtectRuleConfiguration Cve201717405 { get; set; }

        [JsonProperty("cve-2017-5638")]
        public ProtectRuleConfiguration Cve20175638 { get; set; }

        [JsonProperty("cve-2017-8046")]
        public ProtectRuleConfiguration Cve20178046 { get; set; }

        [JsonProperty("cve-2017-9791")]
        public ProtectRuleConfiguration Cve20179791 { get; set; }

        /// <summary>
        /// Multi-word keys turn each hyphen-separated word into a capitalized one, so
        /// "expression-language-injection" becomes ExpressionLanguageInjection.
        /// </summary>
        [JsonProperty("expression-language-injection")]
        public ProtectRuleConfiguration ExpressionLanguageInjection { get; set; }

        [JsonProperty("method-tampering")]
        public ProtectRuleConfiguration MethodTampering { get; set; }

        [JsonProperty("nosql-injection")]
        public ProtectRuleConfiguration NosqlInjection { get; set; }

        [JsonProperty("ognl-injection")]
        public ProtectRuleConfiguration OgnlInjection { get; set; }

        /// <summary>
        /// Dots are dropped as well as hyphens, so "owasp-request-903.9001" becomes
        /// OwaspRequest9039001; the name alone cannot tell this key from "owasp-request-9039001",
        /// so read the attribute, not the name.
        /// </summary>
        [JsonProperty("owasp-request-903.9001")]
        public ProtectRuleConfiguration OwaspRequest9039001 { get; set; }

        [JsonProperty("owasp-request-903.9002")]
        public ProtectRuleConfiguration OwaspRequest9039002 { get; set; }

        /// <summary>
        /// "owasp-request-905" sorts after the two "903." keys because its third digit '5' follows
        /// '3'.
        /// </summary>
        [JsonProperty("owasp-request-905")]
        public ProtectRuleConfiguration OwaspRequest905 { get; set; }

        [JsonProperty("owasp-request-910")]
        public ProtectRuleConfiguration OwaspRequest910 { get; set; }

        [JsonProperty("owasp-request-911")]
        public ProtectRuleConfiguration OwaspRequest911 { get; set; }

        [JsonProperty("owasp-request-912")]
        public ProtectRuleConfiguration OwaspRequest912 { get; set; }

        [JsonProperty("owasp-request-913")]
        public ProtectRuleConfiguration OwaspRequest913 { get; set; }

        [JsonProperty("owasp-request-920")]
        public ProtectRuleConfiguration OwaspRequest920 { get; set; }

        [JsonProperty("owasp-request-921")]
        public ProtectRuleConfiguration OwaspRequest921 { get; set; }

        [JsonProperty("owasp-request-930")]
        public ProtectRuleConfiguration OwaspRequest930 { get; set; }

        [JsonProperty("owasp-request-931")]
        public ProtectRuleConfiguration OwaspRequest931 { get; set; }

        [JsonProperty("owasp-request-932")]
        public ProtectRuleConfiguration OwaspRequest932 { get; set; }

        [JsonProperty("owasp-request-933")]
        public ProtectRuleConfiguration OwaspRequest933 { get; set; }

        [JsonProperty("owasp-request-941")]
        public ProtectRuleConfiguration OwaspRequest941 { get; set; }

        [JsonProperty("owasp-request-942")]
        public ProtectRuleConfiguration OwaspRequest942 { get; set; }

        [JsonProperty("owasp-request-943")]
        public ProtectRuleConfiguration OwaspRequest943 { get; set; }

        [JsonProperty("owasp-request-950")]
        public ProtectRuleConfiguration OwaspRequest950 { get; set; }

        [JsonProperty("owasp-request-951")]
        public ProtectRuleConfiguration OwaspRequest951 { get; set; }

        [JsonProperty("owasp-request-952")]
        public ProtectRuleConfiguration OwaspRequest952 { get; set; }

        [JsonProperty("owasp-request-953")]
        public ProtectRuleConfiguration OwaspRequest953 { get; set; }

        [JsonProperty("owasp-request-954")]
        public ProtectRuleConfiguration OwaspRequest954 { get; set; }

        [JsonProperty("padding-oracle")]
        public ProtectRuleConfiguration PaddingOracle { get; set; }

        [JsonProperty("path-traversal")]
        public ProtectRuleConfiguration PathTraversal { get; set; }

        /// <summary>
        /// A single-word key such as "redos" becomes one capitalized word, Redos, since there is no
        /// hyphen to split on.
        /// </summary>
        [JsonProperty("redos")]
        public ProtectRuleConfiguration Redos { get; set; }

        [JsonProperty("reflected-xss")]
        public ProtectRuleConfiguration ReflectedXss { get; set; }

        [JsonProperty("sql-injection")]
        public ProtectRuleConfiguration SqlInjection { get; set; }

        [JsonProperty("ssjs-injection")]
        public ProtectRuleConfiguration SsjsInjection { get; set; }

        [JsonProperty("ssrf")]
        public ProtectRuleConfiguration Ssrf { get; set; }

        [JsonProperty("unsafe-file-upload")]
        public ProtectRuleConfiguration UnsafeFileUpload { get; set; }

        [JsonProperty("untrusted-deserialization")]
        public ProtectRuleConfiguration UntrustedDeserialization { get; set; }

        /// <summary>
        /// Short keys such as "xxe" and "ssrf" become Xxe and Ssrf, not all capitals, by the same
        /// first-letter rule.
        /// </summary>
        [JsonProperty("xxe")]
        public ProtectRuleConfiguration Xxe { get; set; }

        /// <summary>
        /// When this object is serialized with Newtonsoft.Json defaults, a property left null, like
        /// this one, is written as null under its key rather than omitted.
        /// </summary>
        [JsonProperty("zip-file-overwrite")]
        public ProtectRuleConfiguration ZipFileOverwrite { get; set; }
    }
}
