/*
 * Holds the protect-rule section of the server settings as a plain data object that
 * Newtonsoft.Json reads from and writes to JSON, each property bound to the key named in its
 * JsonProperty attribute. Every property is a private field behind a get/set pair with no checks,
 * initializers or side effects. A fresh instance therefore leaves each field at its type's
 * default, and deserializing sets only the keys present in the payload. Besides the bot-blocker
 * object and the two IP filter lists, each rule has its own ProtectRule slot, and nothing here
 * links one rule to another or requires any of them to be present.
 */
namespace Telrario.TeamServer4.Clients.TeamServer.Models {
    
    
    /// <summary>
    /// Server-side primary protect rule configuration
    /// </summary>
    public class ServerSettingsProtectRules {
        /// <summary>
        /// Points to a separate settings object instead of holding bot fields inline, so the
        /// enabled flag and the bot list live in that object. A payload without "bot_blocker"
        /// leaves this null, so readers must check for null before reading its Enabled or Bots
        /// members.
        /// </summary>
        private ServerSettingsProtectRulesBotBlocker botBlockerField;
        
        /// <summary>
        /// Null and empty mean different things here. The payload {"ip_whitelist": []} produces a
        /// list with zero entries, while leaving the key out keeps this field null. Code reading
        /// the whitelist has to handle both cases.
        /// </summary>
        private System.Collections.Generic.List<IPFilter> ipWhitelistField;
        
        /// <summary>
        /// Kept as a list separate from the whitelist, with no cross-check between them. The same
        /// IPFilter entry can appear in both lists, and nothing in this class decides which list
        /// takes precedence.
        /// </summary>
        private System.Collections.Generic.List<IPFilter> ipBlacklistField;
        
        /// <summary>
        /// Each named rule gets its own ProtectRule field, filled only from its matching JSON key.
        /// If the key is missing from the payload, the field keeps its default value. A rule
        /// configured in the payload can be told apart from an absent one only by comparing against
        /// that default.
        /// </summary>
        private ProtectRule cmdInjectionField;
        
        private ProtectRule csrfField;
        
        /// <summary>
        /// The CVE fields follow one naming pattern. The JSON key writes the identifier with
        /// underscores and the C# name drops them, so key "cve_2006_5750" binds to Cve20065750.
        /// Renaming the property does not change the wire key, because the attribute string fixes
        /// it. Editing the attribute string does change the key, and old payloads then stop
        /// binding.
        /// </summary>
        private ProtectRule cve20065750Field;
        
        private ProtectRule cve20101622Field;
        
        private ProtectRule cve20102227Field;
        
        private ProtectRule cve20104467Field;
        
        private ProtectRule cve20112730Field;
        
        private ProtectRule cve20112732Field;
        
        private ProtectRule cve20132251Field;
        
        private ProtectRule cve20140112Field;
        
        private ProtectRule cve20140114Field;
        
        private ProtectRule cve20140116Field;
        
        private ProtectRule cve20163081Field;
        
        private ProtectRule cve20163082Field;
        
        private ProtectRule cve20164438Field;
        
        private ProtectRule cve20170898Field;
        
        /// <summary>
        /// The sequence part here has five digits, so "cve_2017_12616" binds to Cve201712616. The
        /// property name alone does not show where the year ends and the sequence begins. Match
        /// payload keys against the attribute string, which keeps the two parts apart, and not
        /// against the property name.
        /// </summary>
        private ProtectRule cve201712616Field;
        
        private ProtectRule cve201712617Field;
        
        private ProtectRule cve201714033Field;
        
        private ProtectRule cve201714064Field;
        
        private ProtectRule cve201717405Field;
        
        private ProtectRule cve20175638Field;
        
        private ProtectRule cve20178046Field;
        
        private ProtectRule cve20179791Field;
        
        /// <summary>
        /// Filled from "expression_language_injection", a key separate from "ognl_injection". The
        /// two fields are independent, so configuring one leaves the other at its default, and
        /// neither is copied into the other here.
        /// </summary>
        private ProtectRule expressionLanguageInjectionField;
        
        private ProtectRule methodTamperingField;
        
        private ProtectRule nosqlInjectionField;
        
        private ProtectRule ognlInjectionField;
        
        /// <summary>
        /// The key "owasp_request_903.9001" contains a dot, which a C# identifier cannot hold, so
        /// the property name drops it: OwaspRequest9039001. Newtonsoft.Json takes the attribute
        /// string as one literal key. The payload must therefore carry the dotted name as a single
        /// key, not as a nested object under "owasp_request_903".
        /// </summary>
        private ProtectRule owaspRequest9039001Field;
        
        /// <summary>
        /// The two 903 sub-rules differ only in the four digits after the dot. The attribute string
        /// is the only thing tying each to its key, so swapping the two strings would quietly
        /// exchange which configuration lands in which property.
        /// </summary>
        private ProtectRule owaspRequest9039002Field;
        
        /// <summary>
        /// From here the OWASP keys carry a plain three-digit group with no dot, for example
        /// "owasp_request_905" binds to OwaspRequest905.
        /// </summary>
        private ProtectRule owaspRequest905Field;
        
        private ProtectRule owaspRequest910Field;
        
        private ProtectRule owaspRequest911Field;
        
        private ProtectRule owaspRequest912Field;
        
        private ProtectRule owaspRequest913Field;
        
        private ProtectRule owaspRequest920Field;
        
        private ProtectRule owaspRequest921Field;
        
        private ProtectRule owaspRequest930Field;
        
        private ProtectRule owaspRequest931Field;
        
        private ProtectRule owaspRequest932Field;
        
        private ProtectRule owaspRequest933Field;
        
        private ProtectRule owaspRequest941Field;
        
        private ProtectRule owaspRequest942Field;
        
        private ProtectRule owaspRequest943Field;
        
        private ProtectRule owaspRequest950Field;
        
        private ProtectRule owaspRequest951Field;
        
        private ProtectRule owaspRequest952Field;
        
        private ProtectRule owaspRequest953Field;
        
        private ProtectRule owaspRequest954Field;
        
        /// <summary>
        /// This key uses a hyphen, "padding-oracle", while the other multi-word keys use
        /// underscores. A payload that spells it "padding_oracle" will not bind here and leaves
        /// this field at its default.
        /// </summary>
        private ProtectRule paddingOracleField;
        
        private ProtectRule pathTraversalField;
        
        private ProtectRule redosField;
        
        private ProtectRule reflectedXssField;
        
        private ProtectRule sqlInjectionField;
        
        private ProtectRule ssjsInjectionField;
        
        private ProtectRule ssrfField;
        
        private ProtectRule unsafeFileUploadField;
        
        private ProtectRule untrustedDeserializationField;
        
        private ProtectRule xxeField;
        
        private ProtectRule zipFileOverwriteField;
        
        /// <summary>
        /// List of bots that are to be blocked if found, and their response codes
        /// </summary>
        [Newtonsoft.Json.JsonProperty("bot_blocker")]
        public ServerSettingsProtectRulesBotBlocker BotBlocker {
            get {
                // Returns the stored object itself, not a copy. Changes made through it, such as
                // setting Enabled, show up in this settings instance without calling the setter.
                return this.botBlockerField;
            }
            set {
                // Replaces the whole bot-blocker object. Assigning null drops it, and with default
                // Newtonsoft.Json settings it is then written back as "bot_blocker": null instead
                // of being left out.
                this.botBlockerField = value;
            }
        }
        
        /// <summary>
        /// List of whitelisted IPs and their CIDR ranges
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ip_whitelist")]
        public System.Collections.Generic.List<IPFilter> IpWhitelist {
            get {
                // Returns the stored list itself. Adding an IPFilter to the result changes this
                // instance, and a null result must be checked before calling Add or iterating over
                // it.
                return this.ipWhitelistField;
            }
            set {
                // Stores the caller's list reference without copying it. Later edits the caller
                // makes to that list also change the whitelist held here.
                this.ipWhitelistField = value;
            }
        }
        
        /// <summary>
        /// List of blacklisted IPs and their CIDR ranges
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ip_blacklist")]
        public System.Collections.Generic.List<IPFilter> IpBlacklist {
            get {
                return this.ipBlacklistField;
            }
            set {
                // Stores the reference just as the whitelist setter does. If the same list object
                // is assigned to both properties, they become one shared list, and an entry added
                // through IpWhitelist also appears in IpBlacklist.
                this.ipBlacklistField = value;
            }
        }
        
        /// <summary>
        /// Configuration for command injection
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cmd_injection")]
        public ProtectRule CmdInjection {
            get {
                // Returns whatever Newtonsoft.Json or a caller last assigned, with no fallback
                // rule. If "cmd_injection" was missing from the payload, this returns
                // ProtectRule's default value.
                return this.cmdInjectionField;
            }
            set {
                // Accepts any value, including null, without validation. Whether a rule is well
                // formed is left to code outside this class.
                this.cmdInjectionField = value;
            }
        }
        
        /// <summary>
        /// Configuration for CSRF
        /// </summary>
        [Newtonsoft.Json.JsonProperty("csrf")]
        public ProtectRule Csrf {
            get {
                return this.csrfField;
            }
            set {
                this.csrfField = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2006-5750
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2006_5750")]
        public ProtectRule Cve20065750 {
            get {
                return this.cve20065750Field;
            }
            set {
                this.cve20065750Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2010-1622
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2010_1622")]
        public ProtectRule Cve20101622 {
            get {
                return this.cve20101622Field;
            }
            set {
                this.cve20101622Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2010-2227
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2010_2227")]
        public ProtectRule Cve20102227 {
            get {
                return this.cve20102227Field;
            }
            set {
                this.cve20102227Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2010-4467
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2010_4467")]
        public ProtectRule Cve20104467 {
            get {
                return this.cve20104467Field;
            }
            set {
                this.cve20104467Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2011-2730
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2011_2730")]
        public ProtectRule Cve20112730 {
            get {
                return this.cve20112730Field;
            }
            set {
                this.cve20112730Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2011-2732
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2011_2732")]
        public ProtectRule Cve20112732 {
            get {
                return this.cve20112732Field;
            }
            set {
                this.cve20112732Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2013-2251
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2013_2251")]
        public ProtectRule Cve20132251 {
            get {
                return this.cve20132251Field;
            }
            set {
                this.cve20132251Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2014-0112
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2014_0112")]
        public ProtectRule Cve20140112 {
            get {
                return this.cve20140112Field;
            }
            set {
                this.cve20140112Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2014-0114
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2014_0114")]
        public ProtectRule Cve20140114 {
            get {
                return this.cve20140114Field;
            }
            set {
                this.cve20140114Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2014-0116
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2014_0116")]
        public ProtectRule Cve20140116 {
            get {
                return this.cve20140116Field;
            }
            set {
                this.cve20140116Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2016-3081
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2016_3081")]
        public ProtectRule Cve20163081 {
            get {
                return this.cve20163081Field;
            }
            set {
                this.cve20163081Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2016-3082
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2016_3082")]
        public ProtectRule Cve20163082 {
            get {
                return this.cve20163082Field;
            }
            set {
                this.cve20163082Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2016-4438
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2016_4438")]
        public ProtectRule Cve20164438 {
            get {
                return this.cve20164438Field;
            }
            set {
                this.cve20164438Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-0898
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_0898")]
        public ProtectRule Cve20170898 {
            get {
                return this.cve20170898Field;
            }
            set {
                this.cve20170898Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-12616
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_12616")]
        public ProtectRule Cve201712616 {
            get {
                return this.cve201712616Field;
            }
            set {
                this.cve201712616Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-12617
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_12617")]
        public ProtectRule Cve201712617 {
            get {
                return this.cve201712617Field;
            }
            set {
                this.cve201712617Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-14033
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_14033")]
        public ProtectRule Cve201714033 {
            get {
                return this.cve201714033Field;
            }
            set {
                this.cve201714033Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-14064
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_14064")]
        public ProtectRule Cve201714064 {
            get {
                return this.cve201714064Field;
            }
            set {
                this.cve201714064Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-17405
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_17405")]
        public ProtectRule Cve201717405 {
            get {
                return this.cve201717405Field;
            }
            set {
                this.cve201717405Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-5638
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_5638")]
        public ProtectRule Cve20175638 {
            get {
                return this.cve20175638Field;
            }
            set {
                this.cve20175638Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-8046
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_8046")]
        public ProtectRule Cve20178046 {
            get {
                return this.cve20178046Field;
            }
            set {
                this.cve20178046Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for CVE-2017-9791
        /// </summary>
        [Newtonsoft.Json.JsonProperty("cve_2017_9791")]
        public ProtectRule Cve20179791 {
            get {
                return this.cve20179791Field;
            }
            set {
                this.cve20179791Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for EL/OGNL
        /// </summary>
        [Newtonsoft.Json.JsonProperty("expression_language_injection")]
        public ProtectRule ExpressionLanguageInjection {
            get {
                // Reads only the expression-language slot. A caller wanting every injection-style
                // setting has to read this and OgnlInjection separately, because neither getter
                // consults the other field.
                return this.expressionLanguageInjectionField;
            }
            set {
                this.expressionLanguageInjectionField = value;
            }
        }
        
        /// <summary>
        /// Configuration for method tampering
        /// </summary>
        [Newtonsoft.Json.JsonProperty("method_tampering")]
        public ProtectRule MethodTampering {
            get {
                return this.methodTamperingField;
            }
            set {
                this.methodTamperingField = value;
            }
        }
        
        /// <summary>
        /// Configuration for NoSQL injection
        /// </summary>
        [Newtonsoft.Json.JsonProperty("nosql_injection")]
        public ProtectRule NosqlInjection {
            get {
                return this.nosqlInjectionField;
            }
            set {
                this.nosqlInjectionField = value;
            }
        }
        
        /// <summary>
        /// Configuration for OGNL injection
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ognl_injection")]
        public ProtectRule OgnlInjection {
            get {
                // Returns only the value bound from "ognl_injection"; it does not fall back to
                // ExpressionLanguageInjection when unset.
                return this.ognlInjectionField;
            }
            set {
                this.ognlInjectionField = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Unusual Content-Type with Charset
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_903.9001")]
        public ProtectRule OwaspRequest9039001 {
            get {
                // Returns the configuration bound from the dotted key. Serializing this instance
                // writes it back under "owasp_request_903.9001", so the round trip keeps the dot.
                return this.owaspRequest9039001Field;
            }
            set {
                this.owaspRequest9039001Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Unusual Multipart MIME Type
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_903.9002")]
        public ProtectRule OwaspRequest9039002 {
            get {
                // Same binding as the previous getter, but for the key ending in ".9002".
                return this.owaspRequest9039002Field;
            }
            set {
                this.owaspRequest9039002Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Unrecognized Accept
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_905")]
        public ProtectRule OwaspRequest905 {
            get {
                return this.owaspRequest905Field;
            }
            set {
                this.owaspRequest905Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Unrecognized Accept-Encoding
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_910")]
        public ProtectRule OwaspRequest910 {
            get {
                return this.owaspRequest910Field;
            }
            set {
                this.owaspRequest910Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Unrecognized Accept-Language
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_911")]
        public ProtectRule OwaspRequest911 {
            get {
                return this.owaspRequest911Field;
            }
            set {
                this.owaspRequest911Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - No Content-Length or Chunked-Encoding
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_912")]
        public ProtectRule OwaspRequest912 {
            get {
                return this.owaspRequest912Field;
            }
            set {
                this.owaspRequest912Field = value;
            }
        }
        
        /// <summary>
        /// CRS: HTTP - Content-Length, Transfer-Encoding Mix
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_913")]
        public ProtectRule OwaspRequest913 {
            get {
                return this.owaspRequest913Field;
            }
            set {
                this.owaspRequest913Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Protocol Violation - HTTP 0.9 Request Contained Content-Type Request Header
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_920")]
        public ProtectRule OwaspRequest920 {
            get {
                return this.owaspRequest920Field;
            }
            set {
                this.owaspRequest920Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Protocol Violation - Malformed Content-Length Request Header
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_921")]
        public ProtectRule OwaspRequest921 {
            get {
                return this.owaspRequest921Field;
            }
            set {
                this.owaspRequest921Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Local File Inclusion - Local file-system path in variables.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_930")]
        public ProtectRule OwaspRequest930 {
            get {
                return this.owaspRequest930Field;
            }
            set {
                this.owaspRequest930Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Remote File Inclusion - RFI via URL.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_931")]
        public ProtectRule OwaspRequest931 {
            get {
                return this.owaspRequest931Field;
            }
            set {
                this.owaspRequest931Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Remote Command Execution - Unix command injection.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_932")]
        public ProtectRule OwaspRequest932 {
            get {
                return this.owaspRequest932Field;
            }
            set {
                this.owaspRequest932Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Remote Command Execution - PHP injection attack.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_933")]
        public ProtectRule OwaspRequest933 {
            get {
                return this.owaspRequest933Field;
            }
            set {
                this.owaspRequest933Field = value;
            }
        }
        
        /// <summary>
        /// CRS: XSS
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_941")]
        public ProtectRule OwaspRequest941 {
            get {
                return this.owaspRequest941Field;
            }
            set {
                this.owaspRequest941Field = value;
            }
        }
        
        /// <summary>
        /// CRS: SQL Injection.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_942")]
        public ProtectRule OwaspRequest942 {
            get {
                return this.owaspRequest942Field;
            }
            set {
                this.owaspRequest942Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Session Fixation.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_943")]
        public ProtectRule OwaspRequest943 {
            get {
                return this.owaspRequest943Field;
            }
            set {
                this.owaspRequest943Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Data Leakages.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_950")]
        public ProtectRule OwaspRequest950 {
            get {
                return this.owaspRequest950Field;
            }
            set {
                this.owaspRequest950Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Outbound HTML Information Leakage.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_951")]
        public ProtectRule OwaspRequest951 {
            get {
                return this.owaspRequest951Field;
            }
            set {
                this.owaspRequest951Field = value;
            }
        }
        
        /// <summary>
        /// CRS: Software Error Message Leakages in Response.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_952")]
        public ProtectRule OwaspRequest952 {
            get {
                return this.owaspRequest952Field;
            }
            set {
                this.owaspRequest952Field = value;
            }
        }
        
        /// <summary>
        /// CRS: PHP Code Injection.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_953")]
        public ProtectRule OwaspRequest953 {
            get {
                return this.owaspRequest953Field;
            }
            set {
                this.owaspRequest953Field = value;
            }
        }
        
        /// <summary>
        /// CRS: IIS Information Leakage.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("owasp_request_954")]
        public ProtectRule OwaspRequest954 {
            get {
                return this.owaspRequest954Field;
            }
            set {
                this.owaspRequest954Field = value;
            }
        }
        
        /// <summary>
        /// Configuration for padding oracle
        /// </summary>
        [Newtonsoft.Json.JsonProperty("padding-oracle")]
        public ProtectRule PaddingOracle {
            get {
                // Returns the value bound from the hyphenated key. On serialization it is written
                // back as "padding-oracle", so the spelling is preserved in both directions.
                return this.paddingOracleField;
            }
            set {
                this.paddingOracleField = value;
            }
        }
        
        /// <summary>
        /// Configuration for path traversal
        /// </summary>
        [Newtonsoft.Json.JsonProperty("path_traversal")]
        public ProtectRule PathTraversal {
            get {
                return this.pathTraversalField;
            }
            set {
                this.pathTraversalField = value;
            }
        }
        
        /// <summary>
        /// Configuration for regex DoS
        /// </summary>
        [Newtonsoft.Json.JsonProperty("redos")]
        public ProtectRule Redos {
            get {
                return this.redosField;
            }
            set {
                this.redosField = value;
            }
        }
        
        /// <summary>
        /// Configuration for reflected XSS
        /// </summary>
        [Newtonsoft.Json.JsonProperty("reflected_xss")]
        public ProtectRule ReflectedXss {
            get {
                return this.reflectedXssField;
            }
            set {
                this.reflectedXssField = value;
            }
        }
        
        /// <summary>
        /// Configuration for SQL injection
        /// </summary>
        [Newtonsoft.Json.JsonProperty("sql_injection")]
        public ProtectRule SqlInjection {
            get {
                return this.sqlInjectionField;
            }
            set {
                this.sqlInjectionField = value;
            }
        }
        
        /// <summary>
        /// Configuration for SSJS injection
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ssjs_injection")]
        public ProtectRule SsjsInjection {
            get {
                return this.ssjsInjectionField;
            }
            set {
                this.ssjsInjectionField = value;
            }
        }
        
        /// <summary>
        /// Configuration for SSRF
        /// </summary>
        [Newtonsoft.Json.JsonProperty("ssrf")]
        public ProtectRule Ssrf {
            get {
                return this.ssrfField;
            }
            set {
                this.ssrfField = value;
            }
        }
        
        /// <summary>
        /// Configuration for unsafe file upload
        /// </summary>
        [Newtonsoft.Json.JsonProperty("unsafe_file_upload")]
        public ProtectRule UnsafeFileUpload {
            get {
                return this.unsafeFileUploadField;
            }
            set {
                this.unsafeFileUploadField = value;
            }
        }
        
        /// <summary>
        /// Configuration for untrusted deserialization
        /// </summary>
        [Newtonsoft.Json.JsonProperty("untrusted_deserialization")]
        public ProtectRule UntrustedDeserialization {
            get {
                return this.untrustedDeserializationField;
            }
            set {
                this.untrustedDeserializationField = value;
            }
        }
        
        /// <summary>
        /// Configuration for XXE
        /// </summary>
        [Newtonsoft.Json.JsonProperty("xxe")]
        public ProtectRule Xxe {
            get {
                return this.xxeField;
            }
            set {
                this.xxeField = value;
            }
        }
        
        /// <summary>
        /// Configuration for zip slip
        /// </summary>
        [Newtonsoft.Json.JsonProperty("zip_file_overwrite")]
        public ProtectRule ZipFileOverwrite {
            get {
                // Returns the value bound from "zip_file_overwrite", the final rule key in this
                // class. It is read exactly like the other rule properties.
                return this.zipFileOverwriteField;
            }
            set {
                // Like every setter above, this only stores the value. Any check that a rule is
                // present, or any default applied when it is absent, has to happen outside this
                // class.
                this.zipFileOverwriteField = value;
            }
        }
    }
}
