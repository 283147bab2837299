/*
 * Maps the settings document the server returns to an agent: a root with logger, security logger,
 * protect and assess sections, each a nested class bound to its JSON object through JsonProperty
 * names. Newtonsoft.Json matches keys by these attribute strings, so under default settings a
 * mismatched string leaves the property null instead of raising an error. Value-type members are
 * nullable, so a key missing from the payload stays null, and callers can tell an absent setting
 * from false or zero. These classes only carry data and check no values.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class ServerSettings
    {
        /// <summary>
        /// Logger and SecurityLogger share the level and path keys; the security logger also
        /// carries a syslog block.
        /// </summary>
        [JsonProperty("logger")]
        public LogSettings Logger { get; set; }

        [JsonProperty("security_logger")]
        public SecurityLogger SecurityLogger { get; set; }

        [JsonProperty("protect")]
        public ServerSettingsProtect Protect { get; set; }

        [JsonProperty("assess")]
        public ServerSettingsAssess Assess { get; set; }
    }

    /// <summary>
    /// The assess section holds an enable flag, sampling settings, stack trace reporting and two
    /// custom rule lists.
    /// </summary>
    public class ServerSettingsAssess
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        [JsonProperty("sampling")]
        public ServerSettingsAssessSampling Sampling { get; set; }

        /// <summary>
        /// Typed as string, not bool, so the value is kept as text and callers decide how to read
        /// it.
        /// </summary>
        [JsonProperty("report_stacktraces")]
        public string ReportStacktraces { get; set; }

        /// <summary>
        /// Sanitizers and Validators use the same CustomAssessRule element type, so one rule shape
        /// covers both lists.
        /// </summary>
        [JsonProperty("sanitizers")]
        public List<CustomAssessRule> Sanitizers { get; set; }

        [JsonProperty("validators")]
        public List<CustomAssessRule> Validators { get; set; }
    }

    /// <summary>
    /// Each sampling number is nullable, so an omitted key stays null rather than zero and callers
    /// can apply their own default.
    /// </summary>
    public class ServerSettingsAssessSampling
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        [JsonProperty("baseline")]
        public int? Baseline { get; set; }

        [JsonProperty("request_frequency")]
        public int? RequestFrequency { get; set; }

        [JsonProperty("response_frequency")]
        public int? ResponseFrequency { get; set; }

        /// <summary>
        /// Decimal rather than int, so a fractional value or one beyond the int range still binds,
        /// for example 1.5 or 3000000000.
        /// </summary>
        [JsonProperty("window_ms")]
        public decimal? WindowMs { get; set; }
    }

    /// <summary>
    /// The protect section holds an enable flag, the per-rule settings object and a list of log
    /// enhancers.
    /// </summary>
    public class ServerSettingsProtect
    {
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        /// <summary>
        /// Rules is a single object, not a list: each rule kind is its own named property.
        /// </summary>
        [JsonProperty("rules")]
        public ServerSettingsProtectRules Rules { get; set; }

        [JsonProperty("log_enhancers")]
        public List<ServerSettingsProtectLogEnhancers> LogEnhancers { get; set; }
    }

    public class ServerSettingsProtectLogEnhancers
    {
        /// <summary>
        /// Id is a nullable decimal here, while ProtectRuleDefinition and IPFilter use string ids,
        /// so the two kinds of id are not interchangeable.
        /// </summary>
        [JsonProperty("id")]
        public decimal? Id { get; set; }

        [JsonProperty("api")]
        public string Api { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("level")]
        public string Level { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Each key in the protect rules object binds to one property by its exact name. Under default
    /// settings a key with no matching property is skipped, so supporting a new rule means adding a
    /// property whose attribute holds that exact key string.
    /// </summary>
    public class ServerSettingsProtectRules
    {
        [JsonProperty("bot_blocker")]
        public ServerSettingsProtectRulesBotBlocker BotBlocker { get; set; }

        /// <summary>
        /// Whitelist and blacklist share the IPFilter entry shape, and each entry has its own
        /// optional expiry.
        /// </summary>
        [JsonProperty("ip_whitelist")]
        public List<IPFilter> IpWhitelist { get; set; }

        [JsonProperty("ip_blacklist")]
        public List<IPFilter> IpBlacklist { get; set; }

        /// <summary>
        /// From here on every rule is a ProtectRule with keyword and pattern lists; only the JSON
        /// key differs.
        /// </summary>
        [JsonProperty("cmd_injection")]
        public ProtectRule CmdInjection { get; set; }

        [JsonProperty("csrf")]
        public ProtectRule Csrf { get; set; }

        /// <summary>
        /// Property names drop the key's separators, so cve_2006_5750 becomes Cve20065750; the
        /// attribute, not the property name, decides binding.
        /// </summary>
        [JsonProperty("cve_2006_5750")]
        public ProtectRule Cve20065750 { get; set; }

        [JsonProperty("cve_2010_1622")]
        public ProtectRule Cve20101622 { get; set; }

        [JsonProperty("cve_2010_2227")]
        public ProtectRule Cve20102227 { get; set; }

        [JsonProperty("cve_2010_4467")]
        public ProtectRule Cve20104467 { get; set; }

        [JsonProperty("cve_2011_2730")]
        public ProtectRule Cve20112730 { get; set; }

        [JsonProperty("cve_2011_2732")]
        public ProtectRule Cve20112732 { get; set; }

        [JsonProperty("cve_2013_2251")]
        public ProtectRule Cve20132251 { get; set; }

        [JsonProperty("cve_2014_0112")]
        public ProtectRule Cve20140112 { get; set; }

        [JsonProperty("cve_2014_0114")]
        public ProtectRule Cve20140114 { get; set; }

        [JsonProperty("cve_2014_0116")]
        public ProtectRule Cve20140116 { get; set; }

        [JsonProperty("cve_2016_3081")]
        public ProtectRule Cve20163081 { get; set; }

        [JsonProperty("cve_2016_3082")]
        public ProtectRule Cve20163082 { get; set; }

        [JsonProperty("cve_2016_4438")]
        public ProtectRule Cve20164438 { get; set; }

        [JsonProperty("cve_2017_0898")]
        public ProtectRule Cve20170898 { get; set; }

        [JsonProperty("cve_2017_12616")]
        public ProtectRule Cve201712616 { get; set; }

        [JsonProperty("cve_2017_12617")]
        public ProtectRule Cve201712617 { get; set; }

        [JsonProperty("cve_2017_14033")]
        public ProtectRule Cve201714033 { get; set; }

        [JsonProperty("cve_2017_14064")]
        public ProtectRule Cve201714064 { get; set; }

        [JsonProperty("cve_2017_17405")]
        public ProtectRule Cve201717405 { get; set; }

        [JsonProperty("cve_2017_5638")]
        public ProtectRule Cve20175638 { get; set; }

        [JsonProperty("cve_2017_8046")]
        public ProtectRule Cve20178046 { get; set; }

        [JsonProperty("cve_2017_9791")]
        public ProtectRule Cve20179791 { get; set; }

        [JsonProperty("expression_language_injection")]
        public ProtectRule ExpressionLanguageInjection { get; set; }

        [JsonProperty("method_tampering")]
        public ProtectRule MethodTampering { get; set; }

        [JsonProperty("nosql_injection")]
        public ProtectRule NosqlInjection { get; set; }

        [JsonProperty("ognl_injection")]
        public ProtectRule OgnlInjection { get; set; }

        /// <summary>
        /// A dot is not allowed in a C# identifier, so the attribute keeps owasp_request_903.9001
        /// while the property becomes OwaspRequest9039001.
        /// </summary>
        [JsonProperty("owasp_request_903.9001")]
        public ProtectRule OwaspRequest9039001 { get; set; }

        [JsonProperty("owasp_request_903.9002")]
        public ProtectRule OwaspRequest9039002 { get; set; }

        [JsonProperty("owasp_request_905")]
        public ProtectRule OwaspRequest905 { get; set; }

        [JsonProperty("owasp_request_910")]
        public ProtectRule OwaspRequest910 { get; set; }

        [JsonProperty("owasp_request_911")]
        public ProtectRule OwaspRequest911 { get; set; }

        [JsonProperty("owasp_request_912")]
        public ProtectRule OwaspRequest912 { get; set; }

        [JsonProperty("owasp_request_913")]
        public ProtectRule OwaspRequest913 { get; set; }

        [JsonProperty("owasp_request_920")]
        public ProtectRule OwaspRequest920 { get; set; }

        [JsonProperty("owasp_request_921")]
        public ProtectRule OwaspRequest921 { get; set; }

        [JsonProperty("owasp_request_930")]
        public ProtectRule OwaspRequest930 { get; set; }

        [JsonProperty("owasp_request_931")]
        public ProtectRule OwaspRequest931 { get; set; }

        [JsonProperty("owasp_request_932")]
        public ProtectRule OwaspRequest932 { get; set; }

        [JsonProperty("owasp_request_933")]
        public ProtectRule OwaspRequest933 { get; set; }

        [JsonProperty("owasp_request_941")]
        public ProtectRule OwaspRequest941 { get; set; }

        [JsonProperty("owasp_request_942")]
        public ProtectRule OwaspRequest942 { get; set; }

        [JsonProperty("owasp_request_943")]
        public ProtectRule OwaspRequest943 { get; set; }

        [JsonProperty("owasp_request_950")]
        public ProtectRule OwaspRequest950 { get; set; }

        [JsonProperty("owasp_request_951")]
        public ProtectRule OwaspRequest951 { get; set; }

        [JsonProperty("owasp_request_952")]
        public ProtectRule OwaspRequest952 { get; set; }

        [JsonProperty("owasp_request_953")]
        public ProtectRule OwaspRequest953 { get; set; }

        [JsonProperty("owasp_request_954")]
        public ProtectRule OwaspRequest954 { get; set; }

        /// <summary>
        /// This key uses a hyphen, unlike the underscores of its neighbours; the attribute must
        /// keep it exactly for the rule to bind.
        /// </summary>
        [JsonProperty("padding-oracle")]
        public ProtectRule PaddingOracle { get; set; }

        [JsonProperty("path_traversal")]
        public ProtectRule PathTraversal { get; set; }

        [JsonProperty("redos")]
        public ProtectRule Redos { get; set; }

        [JsonProperty("reflected_xss")]
        public ProtectRule ReflectedXss { get; set; }

        [JsonProperty("sql_injection")]
        public ProtectRule SqlInjection { get; set; }

        [JsonProperty("ssjs_injection")]
        public ProtectRule SsjsInjection { get; set; }

        [JsonProperty("ssrf")]
        public ProtectRule Ssrf { get; set; }

        [JsonProperty("unsafe_file_upload")]
        public ProtectRule UnsafeFileUpload { get; set; }

        [JsonProperty("untrusted_deserialization")]
        public ProtectRule UntrustedDeserialization { get; set; }

        [JsonProperty("xxe")]
        public ProtectRule Xxe { get; set; }

        [JsonProperty("zip_file_overwrite")]
        public ProtectRule ZipFileOverwrite { get; set; }
    }

    /// <summary>
    /// The bot blocker reads its flag from enabled, whereas the other sections use enable; each
    /// spelling must match its own JSON object.
    /// </summary>
    public class ServerSettingsProtectRulesBotBlocker
    {
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// A null Bots list means the key was absent, which differs from an empty list sent by the
        /// server.
        /// </summary>
        [JsonProperty("bots")]
        public List<Bot> Bots { get; set; }
    }
}
