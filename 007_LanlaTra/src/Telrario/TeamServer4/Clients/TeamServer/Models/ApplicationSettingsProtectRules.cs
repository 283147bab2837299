namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Application settings protect rules
    /// </summary>
    public class ApplicationSettingsProtectRules
    {
        /// <summary>
        /// Gets or sets the command injection.
        /// </summary>
        /// <value>
        /// The command injection.
        /// </value>
        [JsonProperty("cmd-injection")]
        public ProtectRuleConfiguration CmdInjection { get; set; }

        /// <summary>
        /// Gets or sets the cve20065750.
        /// </summary>
        /// <value>
        /// The cve20065750.
        /// </value>
        [JsonProperty("cve-2006-5750")]
        public ProtectRuleConfiguration Cve20065750 { get; set; }

        /// <summary>
        /// Gets or sets the cve20101622.
        /// </summary>
        /// <value>
        /// The cve20101622.
        /// </value>
        [JsonProperty("cve-2010-1622")]
        public ProtectRuleConfiguration Cve20101622 { get; set; }

        /// <summary>
        /// Gets or sets the cve20102227.
        /// </summary>
        /// <value>
        /// The cve20102227.
        /// </value>
        [JsonProperty("cve-2010-2227")]
        public ProtectRuleConfiguration Cve20102227 { get; set; }

        /// <summary>
        /// Gets or sets the cve20104467.
        /// </summary>
        /// <value>
        /// The cve20104467.
        /// </value>
        [JsonProperty("cve-2010-4467")]
        public ProtectRuleConfiguration Cve20104467 { get; set; }

        /// <summary>
        /// Gets or sets the cve20112730.
        /// </summary>
        /// <value>
        /// The cve20112730.
        /// </value>
        [JsonProperty("cve-2011-2730")]
        public ProtectRuleConfiguration Cve20112730 { get; set; }

        /// <summary>
        /// Gets or sets the cve20112732.
        /// </summary>
        /// <value>
        /// The cve20112732.
        /// </value>
        [JsonProperty("cve-2011-2732")]
        public ProtectRuleConfiguration Cve20112732 { get; set; }

        /// <summary>
        /// Gets or sets the cve20132251.
        /// </summary>
        /// <value>
        /// The cve20132251.
        /// </value>
        [JsonProperty("cve-2013-2251")]
        public ProtectRuleConfiguration Cve20132251 { get; set; }

        /// <summary>
        /// Gets or sets the cve20140112.
        /// </summary>
        /// <value>
        /// The cve20140112.
        /// </value>
        [JsonProperty("cve-2014-0112")]
        public ProtectRuleConfiguration Cve20140112 { get; set; }

        /// <summary>
        /// Gets or sets the cve20140114.
        /// </summary>
        /// <value>
        /// The cve20140114.
        /// </value>
        [JsonProperty("cve-2014-0114")]
        public ProtectRuleConfiguration Cve20140114 { get; set; }

        /// <summary>
        /// Gets or sets the cve20140116.
        /// </summary>
        /// <value>
        /// The cve20140116.
        /// </value>
        [JsonProperty("cve-2014-0116")]
        public ProtectRuleConfiguration Cve20140116 { get; set; }

        /// <summary>
        /// Gets or sets the cve20163081.
        /// </summary>
        /// <value>
        /// The cve20163081.
        /// </value>
        [JsonProperty("cve-2016-3081")]
        public ProtectRuleConfiguration Cve20163081 { get; set; }

        /// <summary>
        /// Gets or sets the cve20163082.
        /// </summary>
        /// <value>
        /// The cve20163082.
        /// </value>
        [JsonProperty("cve-2016-3082")]
        public ProtectRuleConfiguration Cve20163082 { get; set; }

        /// <summary>
        /// Gets or sets the cve20164438.
        /// </summary>
        /// <value>
        /// The cve20164438.
        /// </value>
        [JsonProperty("cve-2016-4438")]
        public ProtectRuleConfiguration Cve20164438 { get; set; }

        /// <summary>
        /// Gets or sets the cve20170898.
        /// </summary>
        /// <value>
        /// The cve20170898.
        /// </value>
        [JsonProperty("cve-2017-0898")]
        public ProtectRuleConfiguration Cve20170898 { get; set; }

        /// <summary>
        /// Gets or sets the cve201712616.
        /// </summary>
        /// <value>
        /// The cve201712616.
        /// </value>
        [JsonProperty("cve-2017-12616")]
        public ProtectRuleConfiguration Cve201712616 { get; set; }

        /// <summary>
        /// Gets or sets the cve201712617.
        /// </summary>
        /// <value>
        /// The cve201712617.
        /// </value>
        [JsonProperty("cve-2017-12617")]
        public ProtectRuleConfiguration Cve201712617 { get; set; }

        /// <summary>
        /// Gets or sets the cve201714033.
        /// </summary>
        /// <value>
        /// The cve201714033.
        /// </value>
        [JsonProperty("cve-2017-14033")]
        public ProtectRuleConfiguration Cve201714033 { get; set; }

        /// <summary>
        /// Gets or sets the cve201714064.
        /// </summary>
        /// <value>
        /// The cve201714064.
        /// </value>
        [JsonProperty("cve-2017-14064")]
        public ProtectRuleConfiguration Cve201714064 { get; set; }

        /// <summary>
        /// Gets or sets the cve201717405.
        /// </summary>
        /// <value>
        /// The cve201717405.
        /// </value>
        [JsonProperty("cve-2017-17405")]
        public ProtectRuleConfiguration Cve201717405 { get; set; }

        /// <summary>
        /// Gets or sets the cve20175638.
        /// </summary>
        /// <value>
        /// The cve20175638.
        /// </value>
        [JsonProperty("cve-2017-5638")]
        public ProtectRuleConfiguration Cve20175638 { get; set; }

        /// <summary>
        /// Gets or sets the cve20178046.
        /// </summary>
        /// <value>
        /// The cve20178046.
        /// </value>
        [JsonProperty("cve-2017-8046")]
        public ProtectRuleConfiguration Cve20178046 { get; set; }

        /// <summary>
        /// Gets or sets the cve20179791.
        /// </summary>
        /// <value>
        /// The cve20179791.
        /// </value>
        [JsonProperty("cve-2017-9791")]
        public ProtectRuleConfiguration Cve20179791 { get; set; }

        /// <summary>
        /// Gets or sets the expression language injection.
        /// </summary>
        /// <value>
        /// The expression language injection.
        /// </value>
        [JsonProperty("expression-language-injection")]
        public ProtectRuleConfiguration ExpressionLanguageInjection { get; set; }

        /// <summary>
        /// Gets or sets the method tampering.
        /// </summary>
        /// <value>
        /// The method tampering.
        /// </value>
        [JsonProperty("method-tampering")]
        public ProtectRuleConfiguration MethodTampering { get; set; }

        /// <summary>
        /// Gets or sets the nosql injection.
        /// </summary>
        /// <value>
        /// The nosql injection.
        /// </value>
        [JsonProperty("nosql-injection")]
        public ProtectRuleConfiguration NosqlInjection { get; set; }

        /// <summary>
        /// Gets or sets the ognl injection.
        /// </summary>
        /// <value>
        /// The ognl injection.
        /// </value>
        [JsonProperty("ognl-injection")]
        public ProtectRuleConfiguration OgnlInjection { get; set; }

        /// <summary>
        /// Gets or sets the owasp request903 9001.
        /// </summary>
        /// <value>
        /// The owasp request903 9001.
        /// </value>
        [JsonProperty("owasp-request-903.9001")]
        public ProtectRuleConfiguration OwaspRequest9039001 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request903 9002.
        /// </summary>
        /// <value>
        /// The owasp request903 9002.
        /// </value>
        [JsonProperty("owasp-request-903.9002")]
        public ProtectRuleConfiguration OwaspRequest9039002 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request905.
        /// </summary>
        /// <value>
        /// The owasp request905.
        /// </value>
        [JsonProperty("owasp-request-905")]
        public ProtectRuleConfiguration OwaspRequest905 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request910.
        /// </summary>
        /// <value>
        /// The owasp request910.
        /// </value>
        [JsonProperty("owasp-request-910")]
        public ProtectRuleConfiguration OwaspRequest910 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request911.
        /// </summary>
        /// <value>
        /// The owasp request911.
        /// </value>
        [JsonProperty("owasp-request-911")]
        public ProtectRuleConfiguration OwaspRequest911 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request912.
        /// </summary>
        /// <value>
        /// The owasp request912.
        /// </value>
        [JsonProperty("owasp-request-912")]
        public ProtectRuleConfiguration OwaspRequest912 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request913.
        /// </summary>
        /// <value>
        /// The owasp request913.
        /// </value>
        [JsonProperty("owasp-request-913")]
        public ProtectRuleConfiguration OwaspRequest913 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request920.
        /// </summary>
        /// <value>
        /// The owasp request920.
        /// </value>
        [JsonProperty("owasp-request-920")]
        public ProtectRuleConfiguration OwaspRequest920 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request921.
        /// </summary>
        /// <value>
        /// The owasp request921.
        /// </value>
        [JsonProperty("owasp-request-921")]
        public ProtectRuleConfiguration OwaspRequest921 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request930.
        /// </summary>
        /// <value>
        /// The owasp request930.
        /// </value>
        [JsonProperty("owasp-request-930")]
        public ProtectRuleConfiguration OwaspRequest930 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request931.
        /// </summary>
        /// <value>
        /// The owasp request931.
        /// </value>
        [JsonProperty("owasp-request-931")]
        public ProtectRuleConfiguration OwaspRequest931 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request932.
        /// </summary>
        /// <value>
        /// The owasp request932.
        /// </value>
        [JsonProperty("owasp-request-932")]
        public ProtectRuleConfiguration OwaspRequest932 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request933.
        /// </summary>
        /// <value>
        /// The owasp request933.
        /// </value>
        [JsonProperty("owasp-request-933")]
        public ProtectRuleConfiguration OwaspRequest933 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request941.
        /// </summary>
        /// <value>
        /// The owasp request941.
        /// </value>
        [JsonProperty("owasp-request-941")]
        public ProtectRuleConfiguration OwaspRequest941 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request942.
        /// </summary>
        /// <value>
        /// The owasp request942.
        /// </value>
        [JsonProperty("owasp-request-942")]
        public ProtectRuleConfiguration OwaspRequest942 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request943.
        /// </summary>
        /// <value>
        /// The owasp request943.
        /// </value>
        [JsonProperty("owasp-request-943")]
        public ProtectRuleConfiguration OwaspRequest943 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request950.
        /// </summary>
        /// <value>
        /// The owasp request950.
        /// </value>
        [JsonProperty("owasp-request-950")]
        public ProtectRuleConfiguration OwaspRequest950 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request951.
        /// </summary>
        /// <value>
        /// The owasp request951.
        /// </value>
        [JsonProperty("owasp-request-951")]
        public ProtectRuleConfiguration OwaspRequest951 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request952.
        /// </summary>
        /// <value>
        /// The owasp request952.
        /// </value>
        [JsonProperty("owasp-request-952")]
        public ProtectRuleConfiguration OwaspRequest952 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request953.
        /// </summary>
        /// <value>
        /// The owasp request953.
        /// </value>
        [JsonProperty("owasp-request-953")]
        public ProtectRuleConfiguration OwaspRequest953 { get; set; }

        /// <summary>
        /// Gets or sets the owasp request954.
        /// </summary>
        /// <value>
        /// The owasp request954.
        /// </value>
        [JsonProperty("owasp-request-954")]
        public ProtectRuleConfiguration OwaspRequest954 { get; set; }

        /// <summary>
        /// Gets or sets the padding oracle.
        /// </summary>
        /// <value>
        /// The padding oracle.
        /// </value>
        [JsonProperty("padding-oracle")]
        public ProtectRuleConfiguration PaddingOracle { get; set; }

        /// <summary>
        /// Gets or sets the path traversal.
        /// </summary>
        /// <value>
        /// The path traversal.
        /// </value>
        [JsonProperty("path-traversal")]
        public ProtectRuleConfiguration PathTraversal { get; set; }

        /// <summary>
        /// Gets or sets the redos.
        /// </summary>
        /// <value>
        /// The redos.
        /// </value>
        [JsonProperty("redos")]
        public ProtectRuleConfiguration Redos { get; set; }

        /// <summary>
        /// Gets or sets the reflected XSS.
        /// </summary>
        /// <value>
        /// The reflected XSS.
        /// </value>
        [JsonProperty("reflected-xss")]
        public ProtectRuleConfiguration ReflectedXss { get; set; }

        /// <summary>
        /// Gets or sets the SQL injection.
        /// </summary>
        /// <value>
        /// The SQL injection.
        /// </value>
        [JsonProperty("sql-injection")]
        public ProtectRuleConfiguration SqlInjection { get; set; }

        /// <summary>
        /// Gets or sets the SSJS injection.
        /// </summary>
        /// <value>
        /// The SSJS injection.
        /// </value>
        [JsonProperty("ssjs-injection")]
        public ProtectRuleConfiguration SsjsInjection { get; set; }

        /// <summary>
        /// Gets or sets the SSRF.
        /// </summary>
        /// <value>
        /// The SSRF.
        /// </value>
        [JsonProperty("ssrf")]
        public ProtectRuleConfiguration Ssrf { get; set; }

        /// <summary>
        /// Gets or sets the unsafe file upload.
        /// </summary>
        /// <value>
        /// The unsafe file upload.
        /// </value>
        [JsonProperty("unsafe-file-upload")]
        public ProtectRuleConfiguration UnsafeFileUpload { get; set; }

        /// <summary>
        /// Gets or sets the untrusted deserialization.
        /// </summary>
        /// <value>
        /// The untrusted deserialization.
        /// </value>
        [JsonProperty("untrusted-deserialization")]
        public ProtectRuleConfiguration UntrustedDeserialization { get; set; }

        /// <summary>
        /// Gets or sets the XXE.
        /// </summary>
        /// <value>
        /// The XXE.
        /// </value>
        [JsonProperty("xxe")]
        public ProtectRuleConfiguration Xxe { get; set; }

        /// <summary>
        /// Gets or sets the zip file overwrite.
        /// </summary>
        /// <value>
        /// The zip file overwrite.
        /// </value>
        [JsonProperty("zip-file-overwrite")]
        public ProtectRuleConfiguration ZipFileOverwrite { get; set; }
    }
}
