using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// Protect settings for the agent.
    /// </summary>
    public class ServerSettingsProtect
    {
        /// <summary>
        /// Set protect mode on/off.
        /// </summary>
        [JsonProperty("enable")]
        public bool? Enable { get; set; }

        /// <summary>
        /// Protection rules.
        /// </summary>
        [JsonProperty("rules")]
        public ServerSettingsProtectRules Rules { get; set; }

        /// <summary>
        /// Log Enhancers for the agent.
        /// </summary>
        [JsonProperty("log_enhancers")]
        public System.Collections.Generic.List<ServerSettingsProtectLogEnhancers> LogEnhancers { get; set; }
    }

    /// <summary>
    /// Information about Log Enhancers.
    /// </summary>
    public class ServerSettingsProtectLogEnhancers
    {
        /// <summary>
        /// Log Enhancer Id.
        /// </summary>
        [JsonProperty("id")]
        public decimal? Id { get; set; }

        /// <summary>
        /// Api of the Log Enhancer.
        /// </summary>
        [JsonProperty("api")]
        public string Api { get; set; }

        /// <summary>
        /// Format of the Log Enhancer.
        /// </summary>
        [JsonProperty("format")]
        public string Format { get; set; }

        /// <summary>
        /// Logger of the Log Enhancer.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Log Level of the Log Enhancer.
        /// </summary>
        [JsonProperty("level")]
        public string Level { get; set; }

        /// <summary>
        /// Type of the Log Enhancer.
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// Protection rule information.
    /// </summary>
    public class ServerSettingsProtectRules
    {
        /// <summary>
        /// Bot blocker settings.
        /// </summary>
        [JsonProperty("bot_blocker")]
        public ServerSettingsProtectRulesBotBlocker BotBlocker { get; set; }

        /// <summary>
        /// Contain settings to filter requests by IP.
        /// </summary>
        [JsonProperty("ip_whitelist")]
        public System.Collections.Generic.List<IPFilter> IpWhitelist { get; set; }

        /// <summary>
        /// Contain settings to filter requests by IP.
        /// </summary>
        [JsonProperty("ip_blacklist")]
        public System.Collections.Generic.List<IPFilter> IpBlacklist { get; set; }

        /// <summary>
        /// For command injection attacks.
        /// </summary>
        [JsonProperty("cmd_injection")]
        public ProtectRule CmdInjection { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2006-5750.
        /// </summary>
        [JsonProperty("cve_2006_5750")]
        public ProtectRule Cve20065750 { get; set; }
        
        /// <summary>
        /// For attacks leveraging CVE-2010-1622.
        /// </summary>
        [JsonProperty("cve_2010_1622")]
        public ProtectRule Cve20101622 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2010-2227.
        /// </summary>
        [JsonProperty("cve_2010_2227")]
        public ProtectRule Cve20102227 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2010-4467.
        /// </summary>
        [JsonProperty("cve_2010_4467")]
        public ProtectRule Cve20104467 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2011-2730.
        /// </summary>
        [JsonProperty("cve_2011_2730")]
        public ProtectRule Cve20112730 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2011-2732.
        /// </summary>
        [JsonProperty("cve_2011_2732")]
        public ProtectRule Cve20112732 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2013-2251.
        /// </summary>
        [JsonProperty("cve_2013_2251")]
        public ProtectRule Cve20132251 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2014-0112.
        /// </summary>
        [JsonProperty("cve_2014_0112")]
        public ProtectRule Cve20140112 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2014-0114.
        /// </summary>
        [JsonProperty("cve_2014_0114")]
        public ProtectRule Cve20140114 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2014-0116.
        /// </summary>
        [JsonProperty("cve_2014_0116")]
        public ProtectRule Cve20140116 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2016-3081.
        /// </summary>
        [JsonProperty("cve_2016_3081")]
        public ProtectRule Cve20163081 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2016-3082.
        /// </summary>
        [JsonProperty("cve_2016_3082")]
        public ProtectRule Cve20163082 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2016-4438.
        /// </summary>
        [JsonProperty("cve_2016_4438")]
        public ProtectRule Cve20164438 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-0898.
        /// </summary>
        [JsonProperty("cve_2017_0898")]
        public ProtectRule Cve20170898 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-12616.
        /// </summary>
        [JsonProperty("cve_2017_12616")]
        public ProtectRule Cve201712616 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-12617.
        /// </summary>
        [JsonProperty("cve_2017_12617")]
        public ProtectRule Cve201712617 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-14033.
        /// </summary>
        [JsonProperty("cve_2017_14033")]
        public ProtectRule Cve201714033 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-14064.
        /// </summary>
        [JsonProperty("cve_2017_14064")]
        public ProtectRule Cve201714064 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-17405.
        /// </summary>
        [JsonProperty("cve_2017_17405")]
        public ProtectRule Cve201717405 { get; set; } 

        /// <summary>
        /// For attacks leveraging CVE-2017-5638.
        /// </summary>
        [JsonProperty("cve_2017_5638")]
        public ProtectRule Cve20175638 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-8046.
        /// </summary>
        [JsonProperty("cve_2017_8046")]
        public ProtectRule Cve20178046 { get; set; }

        /// <summary>
        /// For attacks leveraging CVE-2017-9791.
        /// </summary>
        [JsonProperty("cve_2017_9791")]
        public ProtectRule Cve20179791 { get; set; }

        /// <summary>
        /// For EL/SpEL injection attacks.
        /// </summary>
        [JsonProperty("expression_language_injection")]
        public ProtectRule ExpressionLanguageInjection { get; set; }

        /// <summary>
        /// For catching suspicious request verbs that could be used in malicious attempts.
        /// </summary>
        [JsonProperty("method_tampering")]
        public ProtectRule MethodTampering { get; set; }

        /// <summary>
        /// For attacks targeting backend NoSQL data store databases.
        /// </summary>
        [JsonProperty("nosql_injection")]
        public ProtectRule NosqlInjection { get; set; }

        /// <summary>
        /// For attacks leveraging OGNL expression evaluation.
        /// </summary>
        [JsonProperty("ognl_injection")]
        public ProtectRule OgnlInjection { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 903.9001.
        /// </summary>
        [JsonProperty("owasp_request_903.9001")]
        public ProtectRule OwaspRequest9039001 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 903.9002.
        /// </summary>
        [JsonProperty("owasp_request_903.9002")]
        public ProtectRule OwaspRequest9039002 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 905.
        /// </summary>
        [JsonProperty("owasp_request_905")]
        public ProtectRule OwaspRequest905 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 910.
        /// </summary>
        [JsonProperty("owasp_request_910")]
        public ProtectRule OwaspRequest910 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 911.
        /// </summary>
        [JsonProperty("owasp_request_911")]
        public ProtectRule OwaspRequest911 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 912.
        /// </summary>
        [JsonProperty("owasp_request_912")]
        public ProtectRule OwaspRequest912 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 913.
        /// </summary>
        [JsonProperty("owasp_request_913")]
        public ProtectRule OwaspRequest913 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 920.
        /// </summary>
        [JsonProperty("owasp_request_920")]
        public ProtectRule OwaspRequest920 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 921.
        /// </summary>
        [JsonProperty("owasp_request_921")]
        public ProtectRule OwaspRequest921 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 930.
        /// </summary>
        [JsonProperty("owasp_request_930")]
        public ProtectRule OwaspRequest930 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 931.
        /// </summary>
        [JsonProperty("owasp_request_931")]
        public ProtectRule OwaspRequest931 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 932.
        /// </summary>
        [JsonProperty("owasp_request_932")]
        public ProtectRule OwaspRequest932 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 933.
        /// </summary>
        [JsonProperty("owasp_request_933")]
        public ProtectRule OwaspRequest933 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 941.
        /// </summary>
        [JsonProperty("owasp_request_941")]
        public ProtectRule OwaspRequest941 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 942.
        /// </summary>
        [JsonProperty("owasp_request_942")]
        public ProtectRule OwaspRequest942 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 943.
        /// </summary>
        [JsonProperty("owasp_request_943")]
        public ProtectRule OwaspRequest943 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 950.
        /// </summary>
        [JsonProperty("owasp_request_950")]
        public ProtectRule OwaspRequest950 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 951.
        /// </summary>
        [JsonProperty("owasp_request_951")]
        public ProtectRule OwaspRequest951 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 952.
        /// </summary>
        [JsonProperty("owasp_request_952")]
        public ProtectRule OwaspRequest952 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 953.
        /// </summary>
        [JsonProperty("owasp_request_953")]
        public ProtectRule OwaspRequest953 { get; set; }

        /// <summary>
        /// For attacks that meet OWASP request rule 954.
        /// </summary>
        [JsonProperty("owasp_request_954")]
        public ProtectRule OwaspRequest954 { get; set; }

        /// <summary>
        /// For padding oracle cryptography attacks.
        /// </summary>
        [JsonProperty("padding-oracle")]
        public ProtectRule PaddingOracle { get; set; }

        /// <summary>
        /// For attacks providing path traversal.
        /// </summary>
        [JsonProperty("path_traversal")]
        public ProtectRule PathTraversal { get; set; }

        /// <summary>
        /// For attacks attempting to cause a denial of service condition through heavy computational load caused by a malicious regular expression.
        /// </summary>
        [JsonProperty("redos")]
        public ProtectRule Redos { get; set; }

        /// <summary>
        /// For attacks targeting XSS vulnerabilities.
        /// </summary>
        [JsonProperty("reflected_xss")]
        public ProtectRule ReflectedXss { get; set; }

        /// <summary>
        /// For SQL injection attacks.
        /// </summary>
        [JsonProperty("sql_injection")]
        public ProtectRule SqlInjection { get; set; }

        /// <summary>
        /// For attacks attempting to run malicious server-side JavaScript.
        /// </summary>
        [JsonProperty("ssjs_injection")]
        public ProtectRule SsjsInjection { get; set; }

        /// <summary>
        /// For attacks attempting to access either the local server or any other internal system unintentionally exposed by the application.
        /// </summary>
        [JsonProperty("ssrf")]
        public ProtectRule Ssrf { get; set; }

        /// <summary>
        /// For attacks that result from unsafe upload of a file, e.g. a file with a bad/dangerous extension or a file with malicious contents.
        /// </summary>
        [JsonProperty("unsafe_file_upload")]
        public ProtectRule UnsafeFileUpload { get; set; }

        /// <summary>
        /// For attacks resulting from unsanitized input deserialization.
        /// </summary>
        [JsonProperty("untrusted_deserialization")]
        public ProtectRule UntrustedDeserialization { get; set; }

        /// <summary>
        /// For attacks resulting from improper XML parsing to inject external entities.
        /// </summary>
        [JsonProperty("xxe")]
        public ProtectRule Xxe { get; set; }

        /// <summary>
        /// For attacks that attempt to overwrite a file in arbitrary location, e.g. due to an unsafe ZIP file (archive) extraction.
        /// </summary>
        [JsonProperty("zip_file_overwrite")]
        public ProtectRule ZipFileOverwrite { get; set; }
    }

    /// <summary>
    /// Bot blocker settings.
    /// </summary>
    public class ServerSettingsProtectRulesBotBlocker
    {
        /// <summary>
        /// Bot Blocker setting.
        /// </summary>
        [JsonProperty("enabled")]
        public bool? Enabled { get; set; }

        /// <summary>
        /// List of Bots. 
        /// </summary>
        [JsonProperty("bots")]
        public System.Collections.Generic.List<Bot> Bots { get; set; }
    }

    /// <summary>
    /// Information about the agent execution environment.
    /// </summary>
    public class ServerStartup
    {
        /// <summary>
        ///  Name of the application environment.
        /// </summary>
        [JsonProperty("environment")]
        public string Environment { get; set; }

        /// <summary>
        /// Tags of the application.
        /// </summary>
        [JsonProperty("tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Version of the application.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
