/*
 * Maps a JSON object of protect rules, keyed by hyphenated rule names, to one
 * ProtectRuleConfiguration per rule through Newtonsoft.Json. Every property is a plain get/set
 * over its own private field, with no validation, defaults or links between rules, so each entry
 * is independent. Both reading and writing go by the JsonProperty names, which must match the keys
 * the other side uses, while the C# names matter only to calling code. A rule whose key is absent
 * stays null after reading, and the class offers no way to enumerate rules except by naming each
 * property.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Adding a rule takes three edits kept in step: a private field, a property returning it, and
    /// a JsonProperty attribute with the exact key; a mistyped key leaves the rule silently null,
    /// since Newtonsoft skips unmatched JSON keys by default.
    /// </summary>
    public class ApplicationSettingsProtectRules
    {
        /// <summary>
        /// Backing fields start out null and nothing in the class fills them, so an instance built
        /// with new has every rule unset until a setter or the deserializer assigns it.
        /// </summary>
        private ProtectRuleConfiguration cmdInjection;
        /// <summary>
        /// The CVE fields keep year and number apart with underscores, their properties drop the
        /// separators, and their JSON keys use hyphens, e.g. field cve_2006_5750, property
        /// Cve20065750, key "cve-2006-5750".
        /// </summary>
        private ProtectRuleConfiguration cve_2006_5750;
        private ProtectRuleConfiguration cve_2010_1622;
        private ProtectRuleConfiguration cve_2010_2227;
        private ProtectRuleConfiguration cve_2010_4467;
        private ProtectRuleConfiguration cve_2011_2730;
        private ProtectRuleConfiguration cve_2011_2732;
        private ProtectRuleConfiguration cve_2013_2251;
        private ProtectRuleConfiguration cve_2014_0112;
        private ProtectRuleConfiguration cve_2014_0114;
        private ProtectRuleConfiguration cve_2014_0116;
        private ProtectRuleConfiguration cve_2016_3081;
        private ProtectRuleConfiguration cve_2016_3082;
        private ProtectRuleConfiguration cve_2016_4438;
        private ProtectRuleConfiguration cve_2017_0898;
        /// <summary>
        /// From here the 2017 identifiers have five-digit numbers, and the fields are ordered as
        /// text, so cve_2017_12616 comes before cve_2017_5638.
        /// </summary>
        private ProtectRuleConfiguration cve_2017_12616;
        private ProtectRuleConfiguration cve_2017_12617;
        private ProtectRuleConfiguration cve_2017_14033;
        private ProtectRuleConfiguration cve_2017_14064;
        private ProtectRuleConfiguration cve_2017_17405;
        private ProtectRuleConfiguration cve_2017_5638;
        private ProtectRuleConfiguration cve_2017_8046;
        private ProtectRuleConfiguration cve_2017_9791;
        /// <summary>
        /// Named rules follow the CVE block in alphabetical order, with camelCase fields whose keys
        /// hyphenate each word, e.g. expressionLanguageInjection and
        /// "expression-language-injection".
        /// </summary>
        private ProtectRuleConfiguration expressionLanguageInjection;
        private ProtectRuleConfiguration methodTampering;
        private ProtectRuleConfiguration nosqlInjection;
        private ProtectRuleConfiguration ognlInjection;
        /// <summary>
        /// The first two OWASP fields collapse a dotted rule number: key "owasp-request-903.9001"
        /// becomes owaspRequest9039001, so the dot cannot be recovered from the C# name alone.
        /// </summary>
        private ProtectRuleConfiguration owaspRequest9039001;
        private ProtectRuleConfiguration owaspRequest9039002;
        private ProtectRuleConfiguration owaspRequest905;
        private ProtectRuleConfiguration owaspRequest910;
        private ProtectRuleConfiguration owaspRequest911;
        private ProtectRuleConfiguration owaspRequest912;
        private ProtectRuleConfiguration owaspRequest913;
        private ProtectRuleConfiguration owaspRequest920;
        private ProtectRuleConfiguration owaspRequest921;
        private ProtectRuleConfiguration owaspRequest930;
        private ProtectRuleConfiguration owaspRequest931;
        private ProtectRuleConfiguration owaspRequest932;
        private ProtectRuleConfiguration owaspRequest933;
        private ProtectRuleConfiguration owaspRequest941;
        private ProtectRuleConfiguration owaspRequest942;
        private ProtectRuleConfiguration owaspRequest943;
        private ProtectRuleConfiguration owaspRequest950;
        private ProtectRuleConfiguration owaspRequest951;
        private ProtectRuleConfiguration owaspRequest952;
        private ProtectRuleConfiguration owaspRequest953;
        private ProtectRuleConfiguration owaspRequest954;
        private ProtectRuleConfiguration paddingOracle;
        private ProtectRuleConfiguration pathTraversal;
        private ProtectRuleConfiguration redos;
        private ProtectRuleConfiguration reflectedXss;
        private ProtectRuleConfiguration sqlInjection;
        private ProtectRuleConfiguration ssjsInjection;
        private ProtectRuleConfiguration ssrf;
        private ProtectRuleConfiguration unsafeFileUpload;
        private ProtectRuleConfiguration untrustedDeserialization;
        private ProtectRuleConfiguration xxe;
        private ProtectRuleConfiguration zipFileOverwrite;

        /// <summary>
        /// Newtonsoft matches this name exactly first and then falls back to a case-insensitive
        /// match, so "CMD-INJECTION" would also bind here but "cmd_injection" would not.
        /// </summary>
        [JsonProperty("cmd-injection")]
        public ProtectRuleConfiguration CmdInjection
        {
            get { return cmdInjection; }
            set { cmdInjection = value; }
        }

        /// <summary>
        /// When written out, a null rule appears as "cve-2006-5750": null under Newtonsoft's
        /// default null handling, unless the serializer settings in use ask to ignore nulls.
        /// </summary>
        [JsonProperty("cve-2006-5750")]
        public ProtectRuleConfiguration Cve20065750
        {
            get { return cve_2006_5750; }
            set { cve_2006_5750 = value; }
        }

        [JsonProperty("cve-2010-1622")]
        public ProtectRuleConfiguration Cve20101622
        {
            get { return cve_2010_1622; }
            set { cve_2010_1622 = value; }
        }

        [JsonProperty("cve-2010-2227")]
        public ProtectRuleConfiguration Cve20102227
        {
            get { return cve_2010_2227; }
            set { cve_2010_2227 = value; }
        }

        [JsonProperty("cve-2010-4467")]
        public ProtectRuleConfiguration Cve20104467
        {
            get { return cve_2010_4467; }
            set { cve_2010_4467 = value; }
        }

        [JsonProperty("cve-2011-2730")]
        public ProtectRuleConfiguration Cve20112730
        {
            get { return cve_2011_2730; }
            set { cve_2011_2730 = value; }
        }

        [JsonProperty("cve-2011-2732")]
        public ProtectRuleConfiguration Cve20112732
        {
            get { return cve_2011_2732; }
            set { cve_2011_2732 = value; }
        }

        [JsonProperty("cve-2013-2251")]
        public ProtectRuleConfiguration Cve20132251
        {
            get { return cve_2013_2251; }
            set { cve_2013_2251 = value; }
        }

        [JsonProperty("cve-2014-0112")]
        public ProtectRuleConfiguration Cve20140112
        {
            get { return cve_2014_0112; }
            set { cve_2014_0112 = value; }
        }

        [JsonProperty("cve-2014-0114")]
        public ProtectRuleConfiguration Cve20140114
        {
            get { return cve_2014_0114; }
            set { cve_2014_0114 = value; }
        }

        [JsonProperty("cve-2014-0116")]
        public ProtectRuleConfiguration Cve20140116
        {
            get { return cve_2014_0116; }
            set { cve_2014_0116 = value; }
        }

        [JsonProperty("cve-2016-3081")]
        public ProtectRuleConfiguration Cve20163081
        {
            get { return cve_2016_3081; }
            set { cve_2016_3081 = value; }
        }

        [JsonProperty("cve-2016-3082")]
        public ProtectRuleConfiguration Cve20163082
        {
            get { return cve_2016_3082; }
            set { cve_2016_3082 = value; }
        }

        [JsonProperty("cve-2016-4438")]
        public ProtectRuleConfiguration Cve20164438
        {
            get { return cve_2016_4438; }
            set { cve_2016_4438 = value; }
        }

        [JsonProperty("cve-2017-0898")]
        public ProtectRuleConfiguration Cve20170898
        {
            get { return cve_2017_0898; }
            set { cve_2017_0898 = value; }
        }

        /// <summary>
        /// Names such as Cve201712616 run year and number together, and only the hyphenated key
        /// shows the boundary between 2017 and 12616.
        /// </summary>
        [JsonProperty("cve-2017-12616")]
        public ProtectRuleConfiguration Cve201712616
        {
            get { return cve_2017_12616; }
            set { cve_2017_12616 = value; }
        }

        [JsonProperty("cve-2017-12617")]
        public ProtectRuleConfiguration Cve201712617
        {
            get { return cve_2017_12617; }
            set { cve_2017_12617 = value; }
        }

        [JsonProperty("cve-2017-14033")]
        public ProtectRuleConfiguration Cve201714033
        {
            get { return cve_2017_14033; }
            set { cve_2017_14033 = value; }
        }

        [JsonProperty("cve-2017-14064")]
        public ProtectRuleConfiguration Cve201714064
        {
            get { return cve_2017_14064; }
            set { cve_2017_14064 = value; }
        }

        [JsonProperty("cve-2017-17405")]
        public ProtectRuleConfiguration Cve201717405
        {
            get { return cve_2017_17405; }
            set { cve_2017_17405 = value; }
        }

        /// <summary>
        /// Cve20175638 sits after the five-digit 2017 entries because the list sorts by text, not
        /// by number; keeping that order when inserting keeps the members easy to scan.
        /// </summary>
        [JsonProperty("cve-2017-5638")]
        public ProtectRuleConfiguration Cve20175638
        {
            get { return cve_2017_5638; }
            set { cve_2017_5638 = value; }
        }

        [JsonProperty("cve-2017-8046")]
        public ProtectRuleConfiguration Cve20178046
        {
            get { return cve_2017_8046; }
            set { cve_2017_8046 = value; }
        }

        [JsonProperty("cve-2017-9791")]
        public ProtectRuleConfiguration Cve20179791
        {
            get { return cve_2017_9791; }
            set { cve_2017_9791 = value; }
        }

        /// <summary>
        /// The key differs from the property name by hyphens as well as case, which the
        /// case-insensitive fallback does not bridge, so this attribute is required for binding.
        /// </summary>
        [JsonProperty("expression-language-injection")]
        public ProtectRuleConfiguration ExpressionLanguageInjection
        {
            get { return expressionLanguageInjection; }
            set { expressionLanguageInjection = value; }
        }

        /// <summary>
        /// Each rule property reads and writes only its own field, so setting MethodTampering has
        /// no effect on any other rule or on the enclosing protect settings.
        /// </summary>
        [JsonProperty("method-tampering")]
        public ProtectRuleConfiguration MethodTampering
        {
            get { return methodTampering; }
            set { methodTampering = value; }
        }

        [JsonProperty("nosql-injection")]
        public ProtectRuleConfiguration NosqlInjection
        {
            get { return nosqlInjection; }
            set { nosqlInjection = value; }
        }

        [JsonProperty("ognl-injection")]
        public ProtectRuleConfiguration OgnlInjection
        {
            get { return ognlInjection; }
            set { ognlInjection = value; }
        }

        /// <summary>
        /// The dot in this key is part of a plain property name, not a path, so it binds only to a
        /// JSON key spelled with that dot.
        /// </summary>
        [JsonProperty("owasp-request-903.9001")]
        public ProtectRuleConfiguration OwaspRequest9039001
        {
            get { return owaspRequest9039001; }
            set { owaspRequest9039001 = value; }
        }

        /// <summary>
        /// This key differs from its sibling only in the digits after the dot, 9001 versus 9002,
        /// and swapping the two attributes would exchange the rules' settings without any error.
        /// </summary>
        [JsonProperty("owasp-request-903.9002")]
        public ProtectRuleConfiguration OwaspRequest9039002
        {
            get { return owaspRequest9039002; }
            set { owaspRequest9039002 = value; }
        }

        /// <summary>
        /// The remaining OWASP keys carry a bare three-digit number that the property name simply
        /// appends, e.g. "owasp-request-905" becomes OwaspRequest905.
        /// </summary>
        [JsonProperty("owasp-request-905")]
        public ProtectRuleConfiguration OwaspRequest905
        {
            get { return owaspRequest905; }
            set { owaspRequest905 = value; }
        }

        [JsonProperty("owasp-request-910")]
        public ProtectRuleConfiguration OwaspRequest910
        {
            get { return owaspRequest910; }
            set { owaspRequest910 = value; }
        }

        [JsonProperty("owasp-request-911")]
        public ProtectRuleConfiguration OwaspRequest911
        {
            get { return owaspRequest911; }
            set { owaspRequest911 = value; }
        }

        [JsonProperty("owasp-request-912")]
        public ProtectRuleConfiguration OwaspRequest912
        {
            get { return owaspRequest912; }
            set { owaspRequest912 = value; }
        }

        [JsonProperty("owasp-request-913")]
        public ProtectRuleConfiguration OwaspRequest913
        {
            get { return owaspRequest913; }
            set { owaspRequest913 = value; }
        }

        /// <summary>
        /// The numbers are not contiguous: 905, 910 to 913, 920 to 921, 930 to 933, 941 to 943,
        /// then 950 to 954; a rule outside this list has no property, and its JSON key is dropped
        /// on read.
        /// </summary>
        [JsonProperty("owasp-request-920")]
        public ProtectRuleConfiguration OwaspRequest920
        {
            get { return owaspRequest920; }
            set { owaspRequest920 = value; }
        }

        [JsonProperty("owasp-request-921")]
        public ProtectRuleConfiguration OwaspRequest921
        {
            get { return owaspRequest921; }
            set { owaspRequest921 = value; }
        }

        [JsonProperty("owasp-request-930")]
        public ProtectRuleConfiguration OwaspRequest930
        {
            get { return owaspRequest930; }
            set { owaspRequest930 = value; }
        }

        [JsonProperty("owasp-request-931")]
        public ProtectRuleConfiguration OwaspRequest931
        {
            get { return owaspRequest931; }
            set { owaspRequest931 = value; }
        }

        [JsonProperty("owasp-request-932")]
        public ProtectRuleConfiguration OwaspRequest932
        {
            get { return owaspRequest932; }
            set { owaspRequest932 = value; }
        }

        [JsonProperty("owasp-request-933")]
        public ProtectRuleConfiguration OwaspRequest933
        {
            get { return owaspRequest933; }
            set { owaspRequest933 = value; }
        }

        [JsonProperty("owasp-request-941")]
        public ProtectRuleConfiguration OwaspRequest941
        {
            get { return owaspRequest941; }
            set { owaspRequest941 = value; }
        }

        [JsonProperty("owasp-request-942")]
        public ProtectRuleConfiguration OwaspRequest942
        {
            get { return owaspRequest942; }
            set { owaspRequest942 = value; }
        }

        [JsonProperty("owasp-request-943")]
        public ProtectRuleConfiguration OwaspRequest943
        {
            get { return owaspRequest943; }
            set { owaspRequest943 = value; }
        }

        [JsonProperty("owasp-request-950")]
        public ProtectRuleConfiguration OwaspRequest950
        {
            get { return owaspRequest950; }
            set { owaspRequest950 = value; }
        }

        [JsonProperty("owasp-request-951")]
        public ProtectRuleConfiguration OwaspRequest951
        {
            get { return owaspRequest951; }
            set { owaspRequest951 = value; }
        }

        [JsonProperty("owasp-request-952")]
        public ProtectRuleConfiguration OwaspRequest952
        {
            get { return owaspRequest952; }
            set { owaspRequest952 = value; }
        }

        [JsonProperty("owasp-request-953")]
        public ProtectRuleConfiguration OwaspRequest953
        {
            get { return owaspRequest953; }
            set { owaspRequest953 = value; }
        }

        [JsonProperty("owasp-request-954")]
        public ProtectRuleConfiguration OwaspRequest954
        {
            get { return owaspRequest954; }
            set { owaspRequest954 = value; }
        }

        /// <summary>
        /// Descriptive rule names resume after the OWASP block, in alphabetical order from
        /// padding-oracle through zip-file-overwrite.
        /// </summary>
        [JsonProperty("padding-oracle")]
        public ProtectRuleConfiguration PaddingOracle
        {
            get { return paddingOracle; }
            set { paddingOracle = value; }
        }

        [JsonProperty("path-traversal")]
        public ProtectRuleConfiguration PathTraversal
        {
            get { return pathTraversal; }
            set { pathTraversal = value; }
        }

        /// <summary>
        /// Without this attribute, reading would still bind "redos" through the case-insensitive
        /// fallback, but writing would emit "Redos" under the default contract resolver.
        /// </summary>
        [JsonProperty("redos")]
        public ProtectRuleConfiguration Redos
        {
            get { return redos; }
            set { redos = value; }
        }

        [JsonProperty("reflected-xss")]
        public ProtectRuleConfiguration ReflectedXss
        {
            get { return reflectedXss; }
            set { reflectedXss = value; }
        }

        [JsonProperty("sql-injection")]
        public ProtectRuleConfiguration SqlInjection
        {
            get { return sqlInjection; }
            set { sqlInjection = value; }
        }

        [JsonProperty("ssjs-injection")]
        public ProtectRuleConfiguration SsjsInjection
        {
            get { return ssjsInjection; }
            set { ssjsInjection = value; }
        }

        [JsonProperty("ssrf")]
        public ProtectRuleConfiguration Ssrf
        {
            get { return ssrf; }
            set { ssrf = value; }
        }

        [JsonProperty("unsafe-file-upload")]
        public ProtectRuleConfiguration UnsafeFileUpload
        {
            get { return unsafeFileUpload; }
            set { unsafeFileUpload = value; }
        }

        /// <summary>
        /// A key present with a null value leaves this property null, the same as an absent key, so
        /// callers cannot tell the two cases apart from here.
        /// </summary>
        [JsonProperty("untrusted-deserialization")]
        public ProtectRuleConfiguration UntrustedDeserialization
        {
            get { return untrustedDeserialization; }
            set { untrustedDeserialization = value; }
        }

        [JsonProperty("xxe")]
        public ProtectRuleConfiguration Xxe
        {
            get { return xxe; }
            set { xxe = value; }
        }

        /// <summary>
        /// This is the last rule; any rule added after it still needs its own field among the
        /// declarations above, since these properties never create storage of their own.
        /// </summary>
        [JsonProperty("zip-file-overwrite")]
        public ProtectRuleConfiguration ZipFileOverwrite
        {
            get { return zipFileOverwrite; }
            set { zipFileOverwrite = value; }
        }
    }
}
