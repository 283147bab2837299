/*
 * Collects every protect rule setting as one JSON object whose keys map one to one onto
 * properties: a bot blocker block, two IP filter lists and a long run of ProtectRule entries keyed
 * by injection type, CVE identifier or OWASP request rule number. All properties are plain get/set
 * pairs over private backing fields, with no validation, defaults or cross-checks, so a key absent
 * from the JSON leaves its property null and each consumer must check before use. IPFilter and
 * ProtectRule come from the Telrario.TeamServer namespace through the using directive, not from
 * this TeamServer4 namespace.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Telrario.TeamServer.Clients.TeamServer.Models;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettingsProtectRules
    {
        /// <summary>
        /// A nested object rather than a ProtectRule, because the bot blocker carries its own
        /// enabled flag and bot list.
        /// </summary>
        private ServerSettingsProtectRulesBotBlocker _botBlocker;
        /// <summary>
        /// Whitelist and blacklist are separate lists of the same IPFilter type; nothing here
        /// checks that an entry in one is absent from the other, and a null list is distinct from
        /// an empty one.
        /// </summary>
        private List<IPFilter> _ipWhitelist;
        private List<IPFilter> _ipBlacklist;
        /// <summary>
        /// Every field from here to the end has the same ProtectRule type, so adding a rule means
        /// adding a field, a property and a JsonProperty key that matches the JSON exactly.
        /// </summary>
        private ProtectRule _cmdInjection;
        /// <summary>
        /// CVE field names drop the underscores from the key and run year and number together, so
        /// "cve_2017_12616" becomes _cve201712616; the name alone does not show where the year
        /// ends, the key does.
        /// </summary>
        private ProtectRule _cve20065750;
        private ProtectRule _cve20101622;
        private ProtectRule _cve20102227;
        private ProtectRule _cve20104467;
        private ProtectRule _cve20112730;
        private ProtectRule _cve20112732;
        private ProtectRule _cve20132251;
        private ProtectRule _cve20140112;
        private ProtectRule _cve20140114;
        private ProtectRule _cve20140116;
        private ProtectRule _cve20163081;
        private ProtectRule _cve20163082;
        private ProtectRule _cve20164438;
        private ProtectRule _cve20170898;
        private ProtectRule _cve201712616;
        private ProtectRule _cve201712617;
        private ProtectRule _cve201714033;
        private ProtectRule _cve201714064;
        private ProtectRule _cve201717405;
        private ProtectRule _cve20175638;
        private ProtectRule _cve20178046;
        private ProtectRule _cve20179791;
        /// <summary>
        /// Named rule categories follow the CVE block, with camelCase fields built from their
        /// snake_case keys.
        /// </summary>
        private ProtectRule _expressionLanguageInjection;
        private ProtectRule _methodTampering;
        private ProtectRule _nosqlInjection;
        private ProtectRule _ognlInjection;
        /// <summary>
        /// The OWASP fields strip both the underscores and the dot from keys such as
        /// "owasp_request_903.9001", so the two 903 sub-rules become 9039001 and 9039002 and are
        /// told apart only by their last digit.
        /// </summary>
        private ProtectRule _owaspRequest9039001;
        private ProtectRule _owaspRequest9039002;
        private ProtectRule _owaspRequest905;
        private ProtectRule _owaspRequest910;
        private ProtectRule _owaspRequest911;
        private ProtectRule _owaspRequest912;
        private ProtectRule _owaspRequest913;
        private ProtectRule _owaspRequest920;
        private ProtectRule _owaspRequest921;
        private ProtectRule _owaspRequest930;
        private ProtectRule _owaspRequest931;
        private ProtectRule _owaspRequest932;
        private ProtectRule _owaspRequest933;
        private ProtectRule _owaspRequest941;
        private ProtectRule _owaspRequest942;
        private ProtectRule _owaspRequest943;
        private ProtectRule _owaspRequest950;
        private ProtectRule _owaspRequest951;
        private ProtectRule _owaspRequest952;
        private ProtectRule _owaspRequest953;
        private ProtectRule _owaspRequest954;
        /// <summary>
        /// The remaining fields are again single ProtectRule values, one per named category key.
        /// </summary>
        private ProtectRule _paddingOracle;
        private ProtectRule _pathTraversal;
        private ProtectRule _redos;
        private ProtectRule _reflectedXss;
        private ProtectRule _sqlInjection;
        private ProtectRule _ssjsInjection;
        private ProtectRule _ssrf;
        private ProtectRule _unsafeFileUpload;
        private ProtectRule _untrustedDeserialization;
        private ProtectRule _xxe;
        private ProtectRule _zipFileOverwrite;

        /// <summary>
        /// Maps "bot_blocker"; when the key is missing this stays null, so reading
        /// BotBlocker.Enabled needs a null check at both levels.
        /// </summary>
        [JsonProperty(PropertyName = "bot_blocker")]
        public ServerSettingsProtectRulesBotBlocker BotBlocker
        {
            get { return this._botBlocker; }
            set { this._botBlocker = value; }
        }

        /// <summary>
        /// The getter hands out the stored list itself, so a caller that adds or removes entries
        /// changes this settings object in place.
        /// </summary>
        [JsonProperty(PropertyName = "ip_whitelist")]
        public List<IPFilter> IpWhitelist
        {
            get { return _ipWhitelist; }
            set { _ipWhitelist = value; }
        }

        /// <summary>
        /// Same element type as the whitelist, so the two lists are told apart only by their JSON
        /// key.
        /// </summary>
        [JsonProperty(PropertyName = "ip_blacklist")]
        public List<IPFilter> IpBlacklist
        {
            get { return _ipBlacklist; }
            set { _ipBlacklist = value; }
        }

        /// <summary>
        /// From here each ProtectRule property maps exactly one key; null means the key was absent
        /// or explicitly null, never a default rule built by this class.
        /// </summary>
        [JsonProperty(PropertyName = "cmd_injection")]
        public ProtectRule CmdInjection
        {
            get { return this._cmdInjection; }
            set { this._cmdInjection = value; }
        }

        /// <summary>
        /// Key to name rule: underscores dropped, so "cve_2006_5750" pairs with Cve20065750; a
        /// mistyped key string leaves the property null on read rather than raising an error under
        /// default serializer settings.
        /// </summary>
        [JsonProperty(PropertyName = "cve_2006_5750")]
        public ProtectRule Cve20065750
        {
            get { return this._cve20065750; }
            set { this._cve20065750 = value; }
        }

        [JsonProperty(PropertyName = "cve_2010_1622")]
        public ProtectRule Cve20101622
        {
            get { return this._cve20101622; }
            set { this._cve20101622 = value; }
        }

        [JsonProperty(PropertyName = "cve_2010_2227")]
        public ProtectRule Cve20102227
        {
            // Some accessors here omit this., which makes no difference to what they read or
            // write.
            get { return _cve20102227; }
            set { _cve20102227 = value; }
        }

        [JsonProperty(PropertyName = "cve_2010_4467")]
        public ProtectRule Cve20104467
        {
            get { return _cve20104467; }
            set { _cve20104467 = value; }
        }

        [JsonProperty(PropertyName = "cve_2011_2730")]
        public ProtectRule Cve20112730
        {
            get { return _cve20112730; }
            set { _cve20112730 = value; }
        }

        [JsonProperty(PropertyName = "cve_2011_2732")]
        public ProtectRule Cve20112732
        {
            get { return this._cve20112732; }
            set { this._cve20112732 = value; }
        }

        [JsonProperty(PropertyName = "cve_2013_2251")]
        public ProtectRule Cve20132251
        {
            get { return this._cve20132251; }
            set { this._cve20132251 = value; }
        }

        [JsonProperty(PropertyName = "cve_2014_0112")]
        public ProtectRule Cve20140112
        {
            get { return this._cve20140112; }
            set { this._cve20140112 = value; }
        }

        [JsonProperty(PropertyName = "cve_2014_0114")]
        public ProtectRule Cve20140114
        {
            get { return this._cve20140114; }
            set { this._cve20140114 = value; }
        }

        [JsonProperty(PropertyName = "cve_2014_0116")]
        public ProtectRule Cve20140116
        {
            get { return this._cve20140116; }
            set { this._cve20140116 = value; }
        }

        [JsonProperty(PropertyName = "cve_2016_3081")]
        public ProtectRule Cve20163081
        {
            get { return this._cve20163081; }
            set { this._cve20163081 = value; }
        }

        [JsonProperty(PropertyName = "cve_2016_3082")]
        public ProtectRule Cve20163082
        {
            get { return this._cve20163082; }
            set { this._cve20163082 = value; }
        }

        [JsonProperty(PropertyName = "cve_2016_4438")]
        public ProtectRule Cve20164438
        {
            get { return this._cve20164438; }
            set { this._cve20164438 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_0898")]
        public ProtectRule Cve20170898
        {
            get { return this._cve20170898; }
            set { this._cve20170898 = value; }
        }

        /// <summary>
        /// The key keeps the full five-digit number after the year, "cve_2017_12616", matching
        /// Cve201712616 digit for digit.
        /// </summary>
        [JsonProperty(PropertyName = "cve_2017_12616")]
        public ProtectRule Cve201712616
        {
            get { return this._cve201712616; }
            set { this._cve201712616 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_12617")]
        public ProtectRule Cve201712617
        {
            get { return this._cve201712617; }
            set { this._cve201712617 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_14033")]
        public ProtectRule Cve201714033
        {
            get { return this._cve201714033; }
            set { this._cve201714033 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_14064")]
        public ProtectRule Cve201714064
        {
            get { return _cve201714064; }
            set { _cve201714064 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_17405")]
        public ProtectRule Cve201717405
        {
            get { return _cve201717405; }
            set { _cve201717405 = value; }
        }

        /// <summary>
        /// The CVE entries are ordered as text rather than numerically, which is why
        /// "cve_2017_5638" comes after "cve_2017_17405".
        /// </summary>
        [JsonProperty(PropertyName = "cve_2017_5638")]
        public ProtectRule Cve20175638
        {
            get { return _cve20175638; }
            set { _cve20175638 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_8046")]
        public ProtectRule Cve20178046
        {
            get { return _cve20178046; }
            set { _cve20178046 = value; }
        }

        [JsonProperty(PropertyName = "cve_2017_9791")]
        public ProtectRule Cve20179791
        {
            get { return _cve20179791; }
            set { _cve20179791 = value; }
        }

        /// <summary>
        /// The named categories below are each one ProtectRule like the CVE entries; the class
        /// holds no list or lookup, so code that walks all rules has to name each property.
        /// </summary>
        [JsonProperty(PropertyName = "expression_language_injection")]
        public ProtectRule ExpressionLanguageInjection
        {
            get { return this._expressionLanguageInjection; }
            set { this._expressionLanguageInjection = value; }
        }

        [JsonProperty(PropertyName = "method_tampering")]
        public ProtectRule MethodTampering
        {
            get { return _methodTampering; }
            set { _methodTampering = value; }
        }

        [JsonProperty(PropertyName = "nosql_injection")]
        public ProtectRule NosqlInjection
        {
            get { return this._nosqlInjection; }
            set { this._nosqlInjection = value; }
        }

        [JsonProperty(PropertyName = "ognl_injection")]
        public ProtectRule OgnlInjection
        {
            get { return this._ognlInjection; }
            set { this._ognlInjection = value; }
        }

        /// <summary>
        /// The key contains a dot; it is matched as a literal member name "owasp_request_903.9001"
        /// of this object, not as a path into a nested object.
        /// </summary>
        [JsonProperty(PropertyName = "owasp_request_903.9001")]
        public ProtectRule OwaspRequest9039001
        {
            get { return _owaspRequest9039001; }
            set { _owaspRequest9039001 = value; }
        }

        /// <summary>
        /// Second sub-rule of the 903 group, keyed "owasp_request_903.9002".
        /// </summary>
        [JsonProperty(PropertyName = "owasp_request_903.9002")]
        public ProtectRule OwaspRequest9039002
        {
            get { return _owaspRequest9039002; }
            set { _owaspRequest9039002 = value; }
        }

        /// <summary>
        /// The remaining OWASP keys carry plain three-digit numbers with no dot, so their property
        /// names are the key with underscores removed.
        /// </summary>
        [JsonProperty(PropertyName = "owasp_request_905")]
        public ProtectRule OwaspRequest905
        {
            get { return _owaspRequest905; }
            set { _owaspRequest905 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_910")]
        public ProtectRule OwaspRequest910
        {
            get { return _owaspRequest910; }
            set { _owaspRequest910 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_911")]
        public ProtectRule OwaspRequest911
        {
            get { return _owaspRequest911; }
            set { _owaspRequest911 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_912")]
        public ProtectRule OwaspRequest912
        {
            get { return this._owaspRequest912; }
            set { this._owaspRequest912 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_913")]
        public ProtectRule OwaspRequest913
        {
            get { return _owaspRequest913; }
            set { _owaspRequest913 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_920")]
        public ProtectRule OwaspRequest920
        {
            get { return this._owaspRequest920; }
            set { this._owaspRequest920 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_921")]
        public ProtectRule OwaspRequest921
        {
            get { return this._owaspRequest921; }
            set { this._owaspRequest921 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_930")]
        public ProtectRule OwaspRequest930
        {
            get { return this._owaspRequest930; }
            set { this._owaspRequest930 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_931")]
        public ProtectRule OwaspRequest931
        {
            get { return this._owaspRequest931; }
            set { this._owaspRequest931 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_932")]
        public ProtectRule OwaspRequest932
        {
            get { return this._owaspRequest932; }
            set { this._owaspRequest932 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_933")]
        public ProtectRule OwaspRequest933
        {
            get { return this._owaspRequest933; }
            set { this._owaspRequest933 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_941")]
        public ProtectRule OwaspRequest941
        {
            get { return _owaspRequest941; }
            set { _owaspRequest941 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_942")]
        public ProtectRule OwaspRequest942
        {
            get { return _owaspRequest942; }
            set { _owaspRequest942 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_943")]
        public ProtectRule OwaspRequest943
        {
            get { return _owaspRequest943; }
            set { _owaspRequest943 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_950")]
        public ProtectRule OwaspRequest950
        {
            get { return this._owaspRequest950; }
            set { this._owaspRequest950 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_951")]
        public ProtectRule OwaspRequest951
        {
            get { return this._owaspRequest951; }
            set { this._owaspRequest951 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_952")]
        public ProtectRule OwaspRequest952
        {
            get { return this._owaspRequest952; }
            set { this._owaspRequest952 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_953")]
        public ProtectRule OwaspRequest953
        {
            get { return this._owaspRequest953; }
            set { this._owaspRequest953 = value; }
        }

        [JsonProperty(PropertyName = "owasp_request_954")]
        public ProtectRule OwaspRequest954
        {
            get { return this._owaspRequest954; }
            set { this._owaspRequest954 = value; }
        }

        /// <summary>
        /// This key uses a hyphen, "padding-oracle", unlike the underscores of every other key in
        /// this class, so deriving keys by converting property names to snake_case would produce a
        /// key that does not match.
        /// </summary>
        [JsonProperty(PropertyName = "padding-oracle")]
        public ProtectRule PaddingOracle
        {
            get { return this._paddingOracle; }
            set { this._paddingOracle = value; }
        }

        [JsonProperty(PropertyName = "path_traversal")]
        public ProtectRule PathTraversal
        {
            get { return this._pathTraversal; }
            set { this._pathTraversal = value; }
        }

        /// <summary>
        /// Key and name are the same word, "redos" and Redos, differing only in casing.
        /// </summary>
        [JsonProperty(PropertyName = "redos")]
        public ProtectRule Redos
        {
            get { return this._redos; }
            set { this._redos = value; }
        }

        [JsonProperty(PropertyName = "reflected_xss")]
        public ProtectRule ReflectedXss
        {
            get { return this._reflectedXss; }
            set { this._reflectedXss = value; }
        }

        /// <summary>
        /// Like its neighbours, this property returns whatever rule object was deserialized or
        /// assigned, with no copy made.
        /// </summary>
        [JsonProperty(PropertyName = "sql_injection")]
        public ProtectRule SqlInjection
        {
            get { return _sqlInjection; }
            set { _sqlInjection = value; }
        }

        [JsonProperty(PropertyName = "ssjs_injection")]
        public ProtectRule SsjsInjection
        {
            get { return _ssjsInjection; }
            set { _ssjsInjection = value; }
        }

        [JsonProperty(PropertyName = "ssrf")]
        public ProtectRule Ssrf
        {
            get { return _ssrf; }
            set { _ssrf = value; }
        }

        [JsonProperty(PropertyName = "unsafe_file_upload")]
        public ProtectRule UnsafeFileUpload
        {
            get { return _unsafeFileUpload; }
            set { _unsafeFileUpload = value; }
        }

        /// <summary>
        /// Keys of several words keep every underscore, so "untrusted_deserialization" maps to
        /// UntrustedDeserialization.
        /// </summary>
        [JsonProperty(PropertyName = "untrusted_deserialization")]
        public ProtectRule UntrustedDeserialization
        {
            get { return _untrustedDeserialization; }
            set { _untrustedDeserialization = value; }
        }

        [JsonProperty(PropertyName = "xxe")]
        public ProtectRule Xxe
        {
            get { return _xxe; }
            set { _xxe = value; }
        }

        /// <summary>
        /// Last rule in the object; a new ProtectRule added after it needs its own backing field
        /// and a JsonProperty key, or it is mapped by the C# property name instead.
        /// </summary>
        [JsonProperty(PropertyName = "zip_file_overwrite")]
        public ProtectRule ZipFileOverwrite
        {
            get { return _zipFileOverwrite; }
            set { _zipFileOverwrite = value; }
        }
    }
}
