/*
 * Holds the per-rule protection settings exchanged as JSON through Newtonsoft.Json, mapping each
 * snake_case key to one property through its JsonProperty attribute. Each property is a plain
 * field-backed accessor with no validation, so whatever the deserializer or a caller assigns is
 * stored as is. A key absent from the payload leaves its property null. The bot blocker section is
 * a nested object of its own type, the two IP lists are lists of IPFilter, and every other key
 * holds one ProtectRule. No member depends on another, so properties can be set and read in any
 * order.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telrario.TeamServer4.RestContracts
{
    /// <summary>
    /// A mutable data contract. A new instance has every field null, so code that reads it must
    /// check each property before use; for example, Csrf is null until a "csrf" key is read or its
    /// setter is called. Serializing an untouched instance with default Newtonsoft settings writes
    /// every key with a JSON null rather than leaving keys out.
    /// </summary>
    public class ServerSettingsProtectRules
    {
        /// <summary>
        /// The nested object read from "bot_blocker". It stays null when that key is missing or
        /// holds JSON null.
        /// </summary>
        private ServerSettingsProtectRulesBotBlocker botBlocker;
        /// <summary>
        /// Holds a reference to a list the caller owns. The class does not copy it and does not
        /// guard against null or duplicate entries.
        /// </summary>
        private List<IPFilter> ipWhitelist;
        /// <summary>
        /// Kept apart from ipWhitelist. Nothing here checks whether the same IPFilter appears in
        /// both lists.
        /// </summary>
        private List<IPFilter> ipBlacklist;
        /// <summary>
        /// Each ProtectRule field from here on is independent of the others and starts null. The
        /// JSON key for each field is set only by its property's attribute, not by the field name.
        /// </summary>
        private ProtectRule cmdInjection;
        private ProtectRule csrf;
        /// <summary>
        /// CVE-numbered fields drop the separators that the JSON keys keep, so cve20065750 is read
        /// from "cve_2006_5750". The attribute does this mapping, not a naming convention, so
        /// renaming the field changes nothing on the wire.
        /// </summary>
        private ProtectRule cve20065750;
        private ProtectRule cve20101622;
        private ProtectRule cve20102227;
        private ProtectRule cve20104467;
        private ProtectRule cve20112730;
        private ProtectRule cve20112732;
        private ProtectRule cve20132251;
        private ProtectRule cve20140112;
        private ProtectRule cve20140114;
        private ProtectRule cve20140116;
        private ProtectRule cve20163081;
        private ProtectRule cve20163082;
        private ProtectRule cve20164438;
        private ProtectRule cve20170898;
        /// <summary>
        /// A five-digit last group is kept whole, so cve201712616 maps to "cve_2017_12616".
        /// </summary>
        private ProtectRule cve201712616;
        private ProtectRule cve201712617;
        private ProtectRule cve201714033;
        private ProtectRule cve201714064;
        private ProtectRule cve201717405;
        private ProtectRule cve20175638;
        private ProtectRule cve20178046;
        private ProtectRule cve20179791;
        private ProtectRule expressionLanguageInjection;
        private ProtectRule methodTampering;
        private ProtectRule nosqlInjection;
        private ProtectRule ognlInjection;
        /// <summary>
        /// The two 903 fields differ only in their last digit. Their keys "owasp_request_903.9001"
        /// and "owasp_request_903.9002" contain a dot, which Newtonsoft treats as part of the key
        /// name and not as a path into nested objects.
        /// </summary>
        private ProtectRule owaspRequest9039001;
        private ProtectRule owaspRequest9039002;
        /// <summary>
        /// From here on, the OWASP fields carry three-digit suffixes and keys of the form
        /// "owasp_request_905".
        /// </summary>
        private ProtectRule owaspRequest905;
        private ProtectRule owaspRequest910;
        private ProtectRule owaspRequest911;
        private ProtectRule owaspRequest912;
        private ProtectRule owaspRequest913;
        private ProtectRule owaspRequest920;
        private ProtectRule owaspRequest921;
        private ProtectRule owaspRequest930;
        private ProtectRule owaspRequest931;
        private ProtectRule owaspRequest932;
        private ProtectRule owaspRequest933;
        private ProtectRule owaspRequest941;
        private ProtectRule owaspRequest942;
        private ProtectRule owaspRequest943;
        private ProtectRule owaspRequest950;
        private ProtectRule owaspRequest951;
        private ProtectRule owaspRequest952;
        private ProtectRule owaspRequest953;
        private ProtectRule owaspRequest954;
        /// <summary>
        /// Its key "padding-oracle" uses a hyphen where the other keys use underscores. Changing it
        /// to "padding_oracle" would stop this value from matching the payload.
        /// </summary>
        private ProtectRule paddingOracle;
        private ProtectRule pathTraversal;
        private ProtectRule redos;
        private ProtectRule reflectedXss;
        private ProtectRule sqlInjection;
        private ProtectRule ssjsInjection;
        private ProtectRule ssrf;
        private ProtectRule unsafeFileUpload;
        private ProtectRule untrustedDeserialization;
        private ProtectRule xxe;
        private ProtectRule zipFileOverwrite;

        /// <summary>
        /// Gets/sets the botBlocker value.
        /// </summary>
        [JsonProperty("bot_blocker")]
        public ServerSettingsProtectRulesBotBlocker BotBlocker
        {
            // Returns the stored reference, so changes made through it to the nested object are
            // seen by every later reader of this instance.
            get { return this.botBlocker; }
            // Replaces the whole bot blocker section. Assigning null clears it, and under default
            // settings it is then serialized as null.
            set { this.botBlocker = value; }
        }

        /// <summary>
        /// Gets/sets the ipWhitelist value.
        /// </summary>
        [JsonProperty("ip_whitelist")]
        public List<IPFilter> IpWhitelist
        {
            // Returns the same list instance rather than a copy, so calling Add or Remove on the
            // result changes this contract directly.
            get { return this.ipWhitelist; }
            // Stores the caller's list by reference. Later changes the caller makes to that list
            // show up here and in any serialized output.
            set { this.ipWhitelist = value; }
        }

        /// <summary>
        /// Gets/sets the ipBlacklist value.
        /// </summary>
        [JsonProperty("ip_blacklist")]
        public List<IPFilter> IpBlacklist
        {
            // Hands out the live list. Enumerating it while it is being modified throws, because
            // List<T> enumerators check for changes.
            get { return this.ipBlacklist; }
            // Because the field starts null, Newtonsoft builds a new list from the "ip_blacklist"
            // array during deserialization and passes it to this setter.
            set { this.ipBlacklist = value; }
        }

        /// <summary>
        /// Gets/sets the cmdInjection value.
        /// </summary>
        [JsonProperty("cmd_injection")]
        public ProtectRule CmdInjection
        {
            // The getter has no side effects and creates nothing lazily, so it returns null until
            // a value is assigned.
            get { return this.cmdInjection; }
            // Accepts any ProtectRule, including null, without checking it.
            set { this.cmdInjection = value; }
        }

        /// <summary>
        /// Gets/sets the csrf value.
        /// </summary>
        [JsonProperty("csrf")]
        public ProtectRule Csrf
        {
            // The key "csrf" equals the lowercase property name. The attribute still fixes it, so
            // renaming the property would not change the name on the wire.
            get { return this.csrf; }
            set { this.csrf = value; }
        }

        /// <summary>
        /// Gets/sets the cve20065750 value.
        /// </summary>
        [JsonProperty("cve_2006_5750")]
        public ProtectRule Cve20065750
        {
            get { return this.cve20065750; }
            set { this.cve20065750 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20101622 value.
        /// </summary>
        [JsonProperty("cve_2010_1622")]
        public ProtectRule Cve20101622
        {
            // Each CVE property reads and writes only its own field, so setting one never affects
            // another.
            get { return this.cve20101622; }
            set { this.cve20101622 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20102227 value.
        /// </summary>
        [JsonProperty("cve_2010_2227")]
        public ProtectRule Cve20102227
        {
            get { return this.cve20102227; }
            set { this.cve20102227 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20104467 value.
        /// </summary>
        [JsonProperty("cve_2010_4467")]
        public ProtectRule Cve20104467
        {
            get { return this.cve20104467; }
            set { this.cve20104467 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20112730 value.
        /// </summary>
        [JsonProperty("cve_2011_2730")]
        public ProtectRule Cve20112730
        {
            get { return this.cve20112730; }
            set { this.cve20112730 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20112732 value.
        /// </summary>
        [JsonProperty("cve_2011_2732")]
        public ProtectRule Cve20112732
        {
            get { return this.cve20112732; }
            set { this.cve20112732 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20132251 value.
        /// </summary>
        [JsonProperty("cve_2013_2251")]
        public ProtectRule Cve20132251
        {
            // When reading, Newtonsoft first looks for an exact match on "cve_2013_2251" and then
            // for one that ignores case, so "CVE_2013_2251" in a payload would also land here.
            get { return this.cve20132251; }
            set { this.cve20132251 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20140112 value.
        /// </summary>
        [JsonProperty("cve_2014_0112")]
        public ProtectRule Cve20140112
        {
            get { return this.cve20140112; }
            set { this.cve20140112 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20140114 value.
        /// </summary>
        [JsonProperty("cve_2014_0114")]
        public ProtectRule Cve20140114
        {
            get { return this.cve20140114; }
            set { this.cve20140114 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20140116 value.
        /// </summary>
        [JsonProperty("cve_2014_0116")]
        public ProtectRule Cve20140116
        {
            get { return this.cve20140116; }
            set { this.cve20140116 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20163081 value.
        /// </summary>
        [JsonProperty("cve_2016_3081")]
        public ProtectRule Cve20163081
        {
            get { return this.cve20163081; }
            set { this.cve20163081 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20163082 value.
        /// </summary>
        [JsonProperty("cve_2016_3082")]
        public ProtectRule Cve20163082
        {
            get { return this.cve20163082; }
            set { this.cve20163082 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20164438 value.
        /// </summary>
        [JsonProperty("cve_2016_4438")]
        public ProtectRule Cve20164438
        {
            get { return this.cve20164438; }
            set { this.cve20164438 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20170898 value.
        /// </summary>
        [JsonProperty("cve_2017_0898")]
        public ProtectRule Cve20170898
        {
            // The key "cve_2017_0898" keeps the leading zero of its last group, and the property
            // name Cve20170898 keeps it too.
            get { return this.cve20170898; }
            set { this.cve20170898 = value; }
        }

        /// <summary>
        /// Gets/sets the cve201712616 value.
        /// </summary>
        [JsonProperty("cve_2017_12616")]
        public ProtectRule Cve201712616
        {
            // Cve201712616 and Cve201712617 differ only in their final digit, in both name and
            // key. Copying one to make the other means changing the attribute, the field and both
            // accessors together.
            get { return this.cve201712616; }
            set { this.cve201712616 = value; }
        }

        /// <summary>
        /// Gets/sets the cve201712617 value.
        /// </summary>
        [JsonProperty("cve_2017_12617")]
        public ProtectRule Cve201712617
        {
            get { return this.cve201712617; }
            set { this.cve201712617 = value; }
        }

        /// <summary>
        /// Gets/sets the cve201714033 value.
        /// </summary>
        [JsonProperty("cve_2017_14033")]
        public ProtectRule Cve201714033
        {
            get { return this.cve201714033; }
            set { this.cve201714033 = value; }
        }

        /// <summary>
        /// Gets/sets the cve201714064 value.
        /// </summary>
        [JsonProperty("cve_2017_14064")]
        public ProtectRule Cve201714064
        {
            get { return this.cve201714064; }
            set { this.cve201714064 = value; }
        }

        /// <summary>
        /// Gets/sets the cve201717405 value.
        /// </summary>
        [JsonProperty("cve_2017_17405")]
        public ProtectRule Cve201717405
        {
            get { return this.cve201717405; }
            set { this.cve201717405 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20175638 value.
        /// </summary>
        [JsonProperty("cve_2017_5638")]
        public ProtectRule Cve20175638
        {
            // The key "cve_2017_5638" has a four-digit last group, while several neighbouring 2017
            // keys have five. The attribute text must match the payload apart from case.
            get { return this.cve20175638; }
            set { this.cve20175638 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20178046 value.
        /// </summary>
        [JsonProperty("cve_2017_8046")]
        public ProtectRule Cve20178046
        {
            get { return this.cve20178046; }
            set { this.cve20178046 = value; }
        }

        /// <summary>
        /// Gets/sets the cve20179791 value.
        /// </summary>
        [JsonProperty("cve_2017_9791")]
        public ProtectRule Cve20179791
        {
            get { return this.cve20179791; }
            set { this.cve20179791 = value; }
        }

        /// <summary>
        /// Gets/sets the expressionLanguageInjection value.
        /// </summary>
        [JsonProperty("expression_language_injection")]
        public ProtectRule ExpressionLanguageInjection
        {
            // Returns null when the payload omitted "expression_language_injection". Callers must
            // choose their own behaviour for that case, because no default rule is built here.
            get { return this.expressionLanguageInjection; }
            set { this.expressionLanguageInjection = value; }
        }

        /// <summary>
        /// Gets/sets the methodTampering value.
        /// </summary>
        [JsonProperty("method_tampering")]
        public ProtectRule MethodTampering
        {
            get { return this.methodTampering; }
            set { this.methodTampering = value; }
        }

        /// <summary>
        /// Gets/sets the nosqlInjection value.
        /// </summary>
        [JsonProperty("nosql_injection")]
        public ProtectRule NosqlInjection
        {
            get { return this.nosqlInjection; }
            set { this.nosqlInjection = value; }
        }

        /// <summary>
        /// Gets/sets the ognlInjection value.
        /// </summary>
        [JsonProperty("ognl_injection")]
        public ProtectRule OgnlInjection
        {
            // The property name OgnlInjection and the key "ognl_injection" must both stay unique
            // in this class. Newtonsoft refuses to build a contract in which two members map to
            // the same key.
            get { return this.ognlInjection; }
            set { this.ognlInjection = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest9039001 value.
        /// </summary>
        [JsonProperty("owasp_request_903.9001")]
        public ProtectRule OwaspRequest9039001
        {
            // Serialization writes the dot inside the key string "owasp_request_903.9001"
            // unchanged, so a round trip keeps the key identical.
            get { return this.owaspRequest9039001; }
            set { this.owaspRequest9039001 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest9039002 value.
        /// </summary>
        [JsonProperty("owasp_request_903.9002")]
        public ProtectRule OwaspRequest9039002
        {
            get { return this.owaspRequest9039002; }
            set { this.owaspRequest9039002 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest905 value.
        /// </summary>
        [JsonProperty("owasp_request_905")]
        public ProtectRule OwaspRequest905
        {
            // Like every OWASP property, it simply returns its field, with no link to the numbered
            // properties around it.
            get { return this.owaspRequest905; }
            set { this.owaspRequest905 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest910 value.
        /// </summary>
        [JsonProperty("owasp_request_910")]
        public ProtectRule OwaspRequest910
        {
            get { return this.owaspRequest910; }
            set { this.owaspRequest910 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest911 value.
        /// </summary>
        [JsonProperty("owasp_request_911")]
        public ProtectRule OwaspRequest911
        {
            // Renumbering this property or its key must keep the two consistent. Only the
            // attribute string decides which JSON value is read into it.
            get { return this.owaspRequest911; }
            set { this.owaspRequest911 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest912 value.
        /// </summary>
        [JsonProperty("owasp_request_912")]
        public ProtectRule OwaspRequest912
        {
            get { return this.owaspRequest912; }
            set { this.owaspRequest912 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest913 value.
        /// </summary>
        [JsonProperty("owasp_request_913")]
        public ProtectRule OwaspRequest913
        {
            get { return this.owaspRequest913; }
            set { this.owaspRequest913 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest920 value.
        /// </summary>
        [JsonProperty("owasp_request_920")]
        public ProtectRule OwaspRequest920
        {
            get { return this.owaspRequest920; }
            set { this.owaspRequest920 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest921 value.
        /// </summary>
        [JsonProperty("owasp_request_921")]
        public ProtectRule OwaspRequest921
        {
            // Assigning the same ProtectRule instance here and to another property makes both
            // share one object, so a change through either one is seen through both.
            get { return this.owaspRequest921; }
            set { this.owaspRequest921 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest930 value.
        /// </summary>
        [JsonProperty("owasp_request_930")]
        public ProtectRule OwaspRequest930
        {
            get { return this.owaspRequest930; }
            set { this.owaspRequest930 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest931 value.
        /// </summary>
        [JsonProperty("owasp_request_931")]
        public ProtectRule OwaspRequest931
        {
            get { return this.owaspRequest931; }
            set { this.owaspRequest931 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest932 value.
        /// </summary>
        [JsonProperty("owasp_request_932")]
        public ProtectRule OwaspRequest932
        {
            get { return this.owaspRequest932; }
            set { this.owaspRequest932 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest933 value.
        /// </summary>
        [JsonProperty("owasp_request_933")]
        public ProtectRule OwaspRequest933
        {
            get { return this.owaspRequest933; }
            set { this.owaspRequest933 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest941 value.
        /// </summary>
        [JsonProperty("owasp_request_941")]
        public ProtectRule OwaspRequest941
        {
            // Holds whatever object the key "owasp_request_941" supplied. Partial or empty JSON
            // objects still produce a non-null ProtectRule.
            get { return this.owaspRequest941; }
            set { this.owaspRequest941 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest942 value.
        /// </summary>
        [JsonProperty("owasp_request_942")]
        public ProtectRule OwaspRequest942
        {
            get { return this.owaspRequest942; }
            set { this.owaspRequest942 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest943 value.
        /// </summary>
        [JsonProperty("owasp_request_943")]
        public ProtectRule OwaspRequest943
        {
            get { return this.owaspRequest943; }
            set { this.owaspRequest943 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest950 value.
        /// </summary>
        [JsonProperty("owasp_request_950")]
        public ProtectRule OwaspRequest950
        {
            get { return this.owaspRequest950; }
            set { this.owaspRequest950 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest951 value.
        /// </summary>
        [JsonProperty("owasp_request_951")]
        public ProtectRule OwaspRequest951
        {
            get { return this.owaspRequest951; }
            set { this.owaspRequest951 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest952 value.
        /// </summary>
        [JsonProperty("owasp_request_952")]
        public ProtectRule OwaspRequest952
        {
            get { return this.owaspRequest952; }
            set { this.owaspRequest952 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest953 value.
        /// </summary>
        [JsonProperty("owasp_request_953")]
        public ProtectRule OwaspRequest953
        {
            get { return this.owaspRequest953; }
            set { this.owaspRequest953 = value; }
        }

        /// <summary>
        /// Gets/sets the owaspRequest954 value.
        /// </summary>
        [JsonProperty("owasp_request_954")]
        public ProtectRule OwaspRequest954
        {
            // The last of the OWASP request properties. Its key "owasp_request_954" follows the
            // three-digit pattern that begins at 905.
            get { return this.owaspRequest954; }
            set { this.owaspRequest954 = value; }
        }

        /// <summary>
        /// Gets/sets the paddingOracle value.
        /// </summary>
        [JsonProperty("padding-oracle")]
        public ProtectRule PaddingOracle
        {
            // Reads the field filled from the hyphenated "padding-oracle" key.
            get { return this.paddingOracle; }
            // Setting this to null while serializing with NullValueHandling.Ignore drops the
            // "padding-oracle" key from the output entirely.
            set { this.paddingOracle = value; }
        }

        /// <summary>
        /// Gets/sets the pathTraversal value.
        /// </summary>
        [JsonProperty("path_traversal")]
        public ProtectRule PathTraversal
        {
            get { return this.pathTraversal; }
            set { this.pathTraversal = value; }
        }

        /// <summary>
        /// Gets/sets the redos value.
        /// </summary>
        [JsonProperty("redos")]
        public ProtectRule Redos
        {
            // Holds the value for "redos". Like the rest, it stays null when the payload omits
            // that key.
            get { return this.redos; }
            set { this.redos = value; }
        }

        /// <summary>
        /// Gets/sets the reflectedXss value.
        /// </summary>
        [JsonProperty("reflected_xss")]
        public ProtectRule ReflectedXss
        {
            get { return this.reflectedXss; }
            set { this.reflectedXss = value; }
        }

        /// <summary>
        /// Gets/sets the sqlInjection value.
        /// </summary>
        [JsonProperty("sql_injection")]
        public ProtectRule SqlInjection
        {
            // There is no ordering between this and the other rule properties. JSON keys may
            // arrive in any order and each one lands only in its own field.
            get { return this.sqlInjection; }
            set { this.sqlInjection = value; }
        }

        /// <summary>
        /// Gets/sets the ssjsInjection value.
        /// </summary>
        [JsonProperty("ssjs_injection")]
        public ProtectRule SsjsInjection
        {
            get { return this.ssjsInjection; }
            set { this.ssjsInjection = value; }
        }

        /// <summary>
        /// Gets/sets the ssrf value.
        /// </summary>
        [JsonProperty("ssrf")]
        public ProtectRule Ssrf
        {
            get { return this.ssrf; }
            set { this.ssrf = value; }
        }

        /// <summary>
        /// Gets/sets the unsafeFileUpload value.
        /// </summary>
        [JsonProperty("unsafe_file_upload")]
        public ProtectRule UnsafeFileUpload
        {
            // Returns the stored rule unchanged. Any default for a missing rule has to be applied
            // by the caller.
            get { return this.unsafeFileUpload; }
            set { this.unsafeFileUpload = value; }
        }

        /// <summary>
        /// Gets/sets the untrustedDeserialization value.
        /// </summary>
        [JsonProperty("untrusted_deserialization")]
        public ProtectRule UntrustedDeserialization
        {
            // An explicit JSON null for "untrusted_deserialization" and a missing key leave the
            // same result here, so the two cannot be told apart after reading.
            get { return this.untrustedDeserialization; }
            set { this.untrustedDeserialization = value; }
        }

        /// <summary>
        /// Gets/sets the xxe value.
        /// </summary>
        [JsonProperty("xxe")]
        public ProtectRule Xxe
        {
            // With default settings, a JSON value whose shape does not fit ProtectRule makes
            // deserialization of the whole object fail rather than just leaving this property
            // null.
            get { return this.xxe; }
            set { this.xxe = value; }
        }

        /// <summary>
        /// Gets/sets the zipFileOverwrite value.
        /// </summary>
        [JsonProperty("zip_file_overwrite")]
        public ProtectRule ZipFileOverwrite
        {
            // The last property of the contract. Under default settings, JSON keys with no
            // matching property are skipped silently, so a new rule key needs its own field,
            // property and JsonProperty name in this same pattern or its value is lost.
            get { return this.zipFileOverwrite; }
            set { this.zipFileOverwrite = value; }
        }
    }
}
