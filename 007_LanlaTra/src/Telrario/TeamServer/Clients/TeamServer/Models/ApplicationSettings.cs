/*
 * Defines, as Newtonsoft.Json-bound classes, the shape of two settings payloads: per-application
 * settings rooted at ApplicationSettings and server-wide settings rooted at ServerSettings.
 * ApplicationSettings gathers protect rule modes and virtual patches, one entry per assess rule
 * ID, three exclusion lists, a data masking policy and a session id. ServerSettings gathers logger
 * settings, protect settings and assess settings, including sampling numbers and custom sanitizer
 * and validator rules. There is no logic here: a deserializer fills the objects and readers walk
 * down from a root. Every property carries a JsonProperty attribute, so the attribute string, not
 * the C# name, must match the key sent on the wire.
 */
using System;
using System.Collections.Generic;
using Telrario.TeamServer4.Clients.TeamServer.Models;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
    using Newtonsoft.Json;

    /// <summary>
    /// Root of the application payload. All five members are reference types or strings, so a
    /// payload that omits a key leaves that member null. Code that reads a path such as
    /// Protect.Rules.SqlInjection.Mode must therefore check for null at every step, not only at the
    /// end.
    /// </summary>
    public class ApplicationSettings
    {
        /// <summary>
        /// Holds the protect side: per-rule modes under "rules" and the list under
        /// "virtual-patches".
        /// </summary>
        [JsonProperty("protect")] public ApplicationSettingsProtect Protect { get; set; }

        [JsonProperty("assess")] public ApplicationSettingsAssess Assess { get; set; }

        /// <summary>
        /// Keyed "exclusions"; a payload without it leaves this null, which differs from an object
        /// whose three lists are empty.
        /// </summary>
        [JsonProperty("exclusions")] public ApplicationSettingsExclusions Exclusions { get; set; }

        /// <summary>
        /// This key and "session_id" use underscores, while the rule keys in the assess and protect
        /// classes use hyphens; each key is copied exactly into its attribute.
        /// </summary>
        [JsonProperty("sensitive_data_masking_policy")] public SensitiveDataPolicy SensitiveDataMaskingPolicy { get; set; }

        /// <summary>
        /// Kept as an opaque string and stays null when the key is absent.
        /// </summary>
        [JsonProperty("session_id")] public string SessionId { get; set; }
    }

    /// <summary>
    /// One property per assess rule ID, with the hyphenated rule ID as the JSON key. Newtonsoft
    /// ignores unknown members by default, so a rule key not listed here is dropped silently rather
    /// than failing the parse. Supporting a new rule means adding a property with the exact key
    /// string. A null property only means the key was not in the payload.
    /// </summary>
    public class ApplicationSettingsAssess
    { 
        [JsonProperty("authorization-missing-deny")] public AssessRule AuthorizationMissingDeny { get; set; }
        [JsonProperty("authorization-rules-misordered")] public AssessRule AuthorizationRulesMisordered { get; set; }
        [JsonProperty("autocomplete-missing")] public AssessRule AutocompleteMissing { get; set; }
        [JsonProperty("cache-control-disabled")] public AssessRule CacheControlDisabled { get; set; }
        [JsonProperty("cache-controls-missing")] public AssessRule CacheControlsMissing { get; set; }
        [JsonProperty("clickjacking-control-missing")] public AssessRule ClickjackingControlMissing { get; set; }
        [JsonProperty("cmd-injection")] public AssessRule CmdInjection { get; set; }
        [JsonProperty("compilation-debug")] public AssessRule CompilationDebug { get; set; }
        [JsonProperty("cookie-flags-missing")] public AssessRule CookieFlagsMissing { get; set; }
        [JsonProperty("crypto-bad-ciphers")] public AssessRule CryptoBadCiphers { get; set; }
        [JsonProperty("crypto-bad-mac")] public AssessRule CryptoBadMac { get; set; }
        [JsonProperty("crypto-weak-randomness")] public AssessRule CryptoWeakRandomness { get; set; }
        [JsonProperty("csp-header-insecure")] public AssessRule CspHeaderInsecure { get; set; }
        [JsonProperty("csp-header-missing")] public AssessRule CspHeaderMissing { get; set; }
        [JsonProperty("csrf")] public AssessRule Csrf { get; set; }
        [JsonProperty("custom-errors-off")] public AssessRule CustomErrorsOff { get; set; }
        [JsonProperty("escape-templates-off")] public AssessRule EscapeTemplatesOff { get; set; }
        [JsonProperty("event-validation-disabled")] public AssessRule EventValidationDisabled { get; set; }
        [JsonProperty("expression-language-injection")] public AssessRule ExpressionLanguageInjection { get; set; }
        [JsonProperty("forms-auth-protection")] public AssessRule FormsAuthProtection { get; set; }
        [JsonProperty("forms-auth-redirect")] public AssessRule FormsAuthRedirect { get; set; }
        [JsonProperty("forms-auth-ssl")] public AssessRule FormsAuthSsl { get; set; }
        [JsonProperty("hardcoded-key")] public AssessRule HardcodedKey { get; set; }
        [JsonProperty("hardcoded-password")] public AssessRule HardcodedPassword { get; set; }
        [JsonProperty("header-checking-disabled")] public AssessRule HeaderCheckingDisabled { get; set; }
        [JsonProperty("header-injection")] public AssessRule HeaderInjection { get; set; }
        [JsonProperty("hql-injection")] public AssessRule HqlInjection { get; set; }
        [JsonProperty("hsts-header-missing")] public AssessRule HstsHeaderMissing { get; set; }
        [JsonProperty("http-only-disabled")] public AssessRule HttpOnlyDisabled { get; set; }
        /// <summary>
        /// "httponly" and "http-only-disabled" above are separate keys bound to separate
        /// properties; merging them would lose one of the two values.
        /// </summary>
        [JsonProperty("httponly")] public AssessRule Httponly { get; set; }
        [JsonProperty("insecure-auth-protocol")] public AssessRule InsecureAuthProtocol { get; set; }
        [JsonProperty("insecure-jsp-access")] public AssessRule InsecureJspAccess { get; set; }
        [JsonProperty("insecure-socket-factory")] public AssessRule InsecureSocketFactory { get; set; }
        [JsonProperty("ldap-injection")] public AssessRule LdapInjection { get; set; }
        [JsonProperty("log-injection")] public AssessRule LogInjection { get; set; }
        [JsonProperty("max-request-length")] public AssessRule MaxRequestLength { get; set; }
        [JsonProperty("nosql-injection")] public AssessRule NosqlInjection { get; set; }
        [JsonProperty("overly-permissive-cross-domain-policy")] public AssessRule OverlyPermissiveCrossDomainPolicy { get; set; }
        [JsonProperty("parameter-pollution")] public AssessRule ParameterPollution { get; set; }
        [JsonProperty("path-traversal")] public AssessRule PathTraversal { get; set; }
        [JsonProperty("plaintext-conn-strings")] public AssessRule PlaintextConnStrings { get; set; }
        [JsonProperty("rails-http-only-disabled")] public AssessRule RailsHttpOnlyDisabled { get; set; }
        [JsonProperty("redos")] public AssessRule Redos { get; set; }
        [JsonProperty("reflected-xss")] public AssessRule ReflectedXss { get; set; }
        [JsonProperty("reflection-injection")] public AssessRule ReflectionInjection { get; set; }
        [JsonProperty("request-validation-control-disabled")] public AssessRule RequestValidationControlDisabled { get; set; }
        [JsonProperty("request-validation-disabled")] public AssessRule RequestValidationDisabled { get; set; }
        [JsonProperty("role-manager-protection")] public AssessRule RoleManagerProtection { get; set; }
        [JsonProperty("role-manager-ssl")] public AssessRule RoleManagerSsl { get; set; }
        [JsonProperty("secure-flag-missing")] public AssessRule SecureFlagMissing { get; set; }
        [JsonProperty("session-regenerate")] public AssessRule SessionRegenerate { get; set; }
        [JsonProperty("session-rewriting")] public AssessRule SessionRewriting { get; set; }
        [JsonProperty("session-timeout")] public AssessRule SessionTimeout { get; set; }
        [JsonProperty("smtp-injection")] public AssessRule SmtpInjection { get; set; }
        [JsonProperty("spring-unchecked-autobinding")] public AssessRule SpringUncheckedAutobinding { get; set; }
        [JsonProperty("sql-injection")] public AssessRule SqlInjection { get; set; }
        [JsonProperty("ssrf")] public AssessRule Ssrf { get; set; }
        [JsonProperty("stored-xss")] public AssessRule StoredXss { get; set; }
        [JsonProperty("trace-enabled")] public AssessRule TraceEnabled { get; set; }
        /// <summary>
        /// "trace-enabled" and "trace-enabled-aspx" are distinct keys, so each needs its own
        /// property even though the names share a prefix.
        /// </summary>
        [JsonProperty("trace-enabled-aspx")] public AssessRule TraceEnabledAspx { get; set; }
        [JsonProperty("trust-boundary-violation")] public AssessRule TrustBoundaryViolation { get; set; }
        [JsonProperty("unsafe-code-execution")] public AssessRule UnsafeCodeExecution { get; set; }
        [JsonProperty("unsafe-readline")] public AssessRule UnsafeReadline { get; set; }
        [JsonProperty("unsafe-xml-decode")] public AssessRule UnsafeXmlDecode { get; set; }
        [JsonProperty("untrusted-deserialization")] public AssessRule UntrustedDeserialization { get; set; }
        [JsonProperty("unvalidated-forward")] public AssessRule UnvalidatedForward { get; set; }
        [JsonProperty("unvalidated-redirect")] public AssessRule UnvalidatedRedirect { get; set; }
        [JsonProperty("verb-tampering")] public AssessRule VerbTampering { get; set; }
        [JsonProperty("version-header-enabled")] public AssessRule VersionHeaderEnabled { get; set; }
        [JsonProperty("viewstate-encryption-disabled")] public AssessRule ViewstateEncryptionDisabled { get; set; }
        [JsonProperty("viewstate-mac-disabled")] public AssessRule ViewstateMacDisabled { get; set; }
        [JsonProperty("wcf-detect-replays")] public AssessRule WcfDetectReplays { get; set; }
        [JsonProperty("wcf-exception-details")] public AssessRule WcfExceptionDetails { get; set; }
        [JsonProperty("wcf-metadata-enabled")] public AssessRule WcfMetadataEnabled { get; set; }
        [JsonProperty("weak-membership-config")] public AssessRule WeakMembershipConfig { get; set; }
        [JsonProperty("x-powered-by-header")] public AssessRule XPoweredByHeader { get; set; }
        /// <summary>
        /// The property name follows the key literally, with "xcontenttype" as one word, so a
        /// search for "XContentType" will not find it.
        /// </summary>
        [JsonProperty("xcontenttype-header-missing")] public AssessRule XcontenttypeHeaderMissing { get; set; }
        [JsonProperty("xpath-injection")] public AssessRule XpathInjection { get; set; }
        [JsonProperty("xxe")] public AssessRule Xxe { get; set; }
        [JsonProperty("xxssprotection-header-disabled")] public AssessRule XxssprotectionHeaderDisabled { get; set; }
    }
    
    /// <summary>
    /// Three independent lists. Code holds CodeExclusion and Input holds InputExclusion, and both
    /// of those derive from Exclusion, while Url holds UrlExclusion. A missing key yields a null
    /// list, while "[]" yields an empty list, so callers should treat both cases as having no
    /// entries.
    /// </summary>
    public class ApplicationSettingsExclusions
    {
        [JsonProperty("code")] public List<CodeExclusion> Code { get; set; }

        [JsonProperty("input")] public List<InputExclusion> Input { get; set; }

        [JsonProperty("url")] public List<UrlExclusion> Url { get; set; }
    }

    /// <summary>
    /// Protect part of the application payload: rule modes plus the virtual patch list.
    /// </summary>
    public class ApplicationSettingsProtect
    {
        [JsonProperty("rules")] public ApplicationSettingsProtectRules Rules { get; set; }
        
        /// <summary>
        /// Bound to the hyphenated key "virtual-patches", unlike the underscore keys on the root
        /// class.
        /// </summary>
        [JsonProperty("virtual-patches")] public List<VirtualPatch> VirtualPatches { get; set; }
    }

    /// <summary>
    /// One ProtectRuleConfiguration per protect rule ID. The CVE property names are formed by
    /// removing the hyphens from the key, so their digit counts vary. For example, "cve-2017-5638"
    /// becomes Cve20175638 and "cve-2017-12616" becomes Cve201712616. When matching a property to a
    /// rule, read the attribute string rather than splitting the property name.
    /// </summary>
    public class ApplicationSettingsProtectRules
    {
        [JsonProperty("cmd-injection")] public ProtectRuleConfiguration CmdInjection { get; set; }
        [JsonProperty("cve-2006-5750")] public ProtectRuleConfiguration Cve20065750 { get; set; }
        [JsonProperty("cve-2010-1622")] public ProtectRuleConfiguration Cve20101622 { get; set; }
        [JsonProperty("cve-2010-2227")] public ProtectRuleConfiguration Cve20102227 { get; set; }
        [JsonProperty("cve-2010-4467")] public ProtectRuleConfiguration Cve20104467 { get; set; }
        [JsonProperty("cve-2011-2730")] public ProtectRuleConfiguration Cve20112730 { get; set; }
        [JsonProperty("cve-2011-2732")] public ProtectRuleConfiguration Cve20112732 { get; set; }
        [JsonProperty("cve-2013-2251")] public ProtectRuleConfiguration Cve20132251 { get; set; }
        [JsonProperty("cve-2014-0112")] public ProtectRuleConfiguration Cve20140112 { get; set; }
        [JsonProperty("cve-2014-0114")] public ProtectRuleConfiguration Cve20140114 { get; set; }
        [JsonProperty("cve-2014-0116")] public ProtectRuleConfiguration Cve20140116 { get; set; }
        [JsonProperty("cve-2016-3081")] public ProtectRuleConfiguration Cve20163081 { get; set; }
        [JsonProperty("cve-2016-3082")] public ProtectRuleConfiguration Cve20163082 { get; set; }
        [JsonProperty("cve-2016-4438")] public ProtectRuleConfiguration Cve20164438 { get; set; }
        [JsonProperty("cve-2017-0898")] public ProtectRuleConfiguration Cve20170898 { get; set; }
        [JsonProperty("cve-2017-12616")] public ProtectRuleConfiguration Cve201712616 { get; set; }
        [JsonProperty("cve-2017-12617")] public ProtectRuleConfiguration Cve201712617 { get; set; }
        [JsonProperty("cve-2017-14033")] public ProtectRuleConfiguration Cve201714033 { get; set; }
        [JsonProperty("cve-2017-14064")] public ProtectRuleConfiguration Cve201714064 { get; set; }
        [JsonProperty("cve-2017-17405")] public ProtectRuleConfiguration Cve201717405 { get; set; }
        [JsonProperty("cve-2017-5638")] public ProtectRuleConfiguration Cve20175638 { get; set; }
        [JsonProperty("cve-2017-8046")] public ProtectRuleConfiguration Cve20178046 { get; set; }
        [JsonProperty("cve-2017-9791")] public ProtectRuleConfiguration Cve20179791 { get; set; }
        [JsonProperty("expression-language-injection")] public ProtectRuleConfiguration ExpressionLanguageInjection { get; set; }
        [JsonProperty("method-tampering")] public ProtectRuleConfiguration MethodTampering { get; set; }
        [JsonProperty("nosql-injection")] public ProtectRuleConfiguration NosqlInjection { get; set; }
        [JsonProperty("ognl-injection")] public ProtectRuleConfiguration OgnlInjection { get; set; }
        /// <summary>
        /// The key contains a dot ("903.9001") that the property name leaves out. The attribute
        /// must keep the dot, or the value will never bind.
        /// </summary>
        [JsonProperty("owasp-request-903.9001")] public ProtectRuleConfiguration OwaspRequest9039001 { get; set; }
        [JsonProperty("owasp-request-903.9002")] public ProtectRuleConfiguration OwaspRequest9039002 { get; set; }
        /// <summary>
        /// "owasp-request-905" and the 903.x keys above are separate entries; the numbering is
        /// taken from the keys as they stand.
        /// </summary>
        [JsonProperty("owasp-request-905")] public ProtectRuleConfiguration OwaspRequest905 { get; set; }
        [JsonProperty("owasp-request-910")] public ProtectRuleConfiguration OwaspRequest910 { get; set; }
        [JsonProperty("owasp-request-911")] public ProtectRuleConfiguration OwaspRequest911 { get; set; }
        [JsonProperty("owasp-request-912")] public ProtectRuleConfiguration OwaspRequest912 { get; set; }
        [JsonProperty("owasp-request-913")] public ProtectRuleConfiguration OwaspRequest913 { get; set; }
        [JsonProperty("owasp-request-920")] public ProtectRuleConfiguration OwaspRequest920 { get; set; }
        [JsonProperty("owasp-request-921")] public ProtectRuleConfiguration OwaspRequest921 { get; set; }
        [JsonProperty("owasp-request-930")] public ProtectRuleConfiguration OwaspRequest930 { get; set; }
        [JsonProperty("owasp-request-931")] public ProtectRuleConfiguration OwaspRequest931 { get; set; }
        [JsonProperty("owasp-request-932")] public ProtectRuleConfiguration OwaspRequest932 { get; set; }
        [JsonProperty("owasp-request-933")] public ProtectRuleConfiguration OwaspRequest933 { get; set; }
        [JsonProperty("owasp-request-941")] public ProtectRuleConfiguration OwaspRequest941 { get; set; }
        [JsonProperty("owasp-request-942")] public ProtectRuleConfiguration OwaspRequest942 { get; set; }
        [JsonProperty("owasp-request-943")] public ProtectRuleConfiguration OwaspRequest943 { get; set; }
        [JsonProperty("owasp-request-950")] public ProtectRuleConfiguration OwaspRequest950 { get; set; }
        [JsonProperty("owasp-request-951")] public ProtectRuleConfiguration OwaspRequest951 { get; set; }
        [JsonProperty("owasp-request-952")] public ProtectRuleConfiguration OwaspRequest952 { get; set; }
        [JsonProperty("owasp-request-953")] public ProtectRuleConfiguration OwaspRequest953 { get; set; }
        [JsonProperty("owasp-request-954")] public ProtectRuleConfiguration OwaspRequest954 { get; set; }
        /// <summary>
        /// Like every other rule in this class, it carries only a mode string, so all protect rules
        /// share one configuration shape.
        /// </summary>
        [JsonProperty("padding-oracle")] public ProtectRuleConfiguration PaddingOracle { get; set; }
        [JsonProperty("path-traversal")] public ProtectRuleConfiguration PathTraversal { get; set; }
        [JsonProperty("redos")] public ProtectRuleConfiguration Redos { get; set; }
        [JsonProperty("reflected-xss")] public ProtectRuleConfiguration ReflectedXss { get; set; }
        [JsonProperty("sql-injection")] public ProtectRuleConfiguration SqlInjection { get; set; }
        [JsonProperty("ssjs-injection")] public ProtectRuleConfiguration SsjsInjection { get; set; }
        [JsonProperty("ssrf")] public ProtectRuleConfiguration Ssrf { get; set; }
        [JsonProperty("unsafe-file-upload")] public ProtectRuleConfiguration UnsafeFileUpload { get; set; }
        [JsonProperty("untrusted-deserialization")] public ProtectRuleConfiguration UntrustedDeserialization { get; set; }
        [JsonProperty("xxe")] public ProtectRuleConfiguration Xxe { get; set; }
        /// <summary>
        /// Last protect rule key; any key after it in the payload with no matching property is
        /// ignored.
        /// </summary>
        [JsonProperty("zip-file-overwrite")] public ProtectRuleConfiguration ZipFileOverwrite { get; set; }
    }

    /// <summary>
    /// Describes a bot entry whose name is read from the key "bot".
    /// </summary>
    public class Bot
    {
        [JsonProperty("bot")] public string BotName { get; set; }

        /// <summary>
        /// CaseSensitive and StartAnchor are nullable, so an absent key (null) can be told apart
        /// from an explicit false; callers choose the default for null.
        /// </summary>
        [JsonProperty("case_sensitive")] public bool? CaseSensitive { get; set; }

        [JsonProperty("start_anchor")] public bool? StartAnchor { get; set; }
    }

    /// <summary>
    /// Inherits Name, Modes, AssessRules and ProtectRules from Exclusion and adds one string list.
    /// The C# property is called Denylist, but it binds to the JSON key "blacklist", so renaming
    /// the property is safe as long as the attribute stays unchanged.
    /// </summary>
    public class CodeExclusion : Exclusion
    {
        [JsonProperty("blacklist")] public List<string> Denylist { get; set; }
    }

    /// <summary>
    /// Shape of one entry in ServerSettingsAssess.Sanitizers and Validators. Every member is a
    /// string or a list of strings, so no validation happens during deserialization.
    /// </summary>
    public class CustomAssessRule
    {
        [JsonProperty("uuid")] public string Uuid { get; set; }

        [JsonProperty("api")] public string Api { get; set; }

        [JsonProperty("tags")] public List<string> Tags { get; set; }

        /// <summary>
        /// A list of plain strings; their format is not checked here.
        /// </summary>
        [JsonProperty("rules")] public List<string> Rules { get; set; }
    }

    /// <summary>
    /// Base for the code and input exclusions. Newtonsoft binds inherited attributed properties
    /// too, so these four keys are read for every derived exclusion type.
    /// </summary>
    public class Exclusion
    {
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>
        /// Modes is a free list of strings with no enum behind it, so any value in the payload is
        /// kept as is.
        /// </summary>
        [JsonProperty("modes")] public List<string> Modes { get; set; }

        /// <summary>
        /// AssessRules and ProtectRules are two separate lists of strings; a null list and an empty
        /// list both contain no entries.
        /// </summary>
        [JsonProperty("assess_rules")] public List<string> AssessRules { get; set; }

        [JsonProperty("protect_rules")] public List<string> ProtectRules { get; set; }
    }

    /// <summary>
    /// Adds only a "type" string to the shared exclusion fields; its value is not constrained here.
    /// </summary>
    public class InputExclusion : Exclusion
    {
        [JsonProperty("type")] public string Type { get; set; }
    }

    /// <summary>
    /// Two lists with the same element type, ProtectRuleDefinition, told apart only by the keys
    /// "keywords" and "patterns".
    /// </summary>
    public class ProtectRule
    {
        [JsonProperty("keywords")] public List<ProtectRuleDefinition> Keywords { get; set; }

        [JsonProperty("patterns")] public List<ProtectRuleDefinition> Patterns { get; set; }
    }

    /// <summary>
    /// Mode is a plain string, so an unexpected value passes deserialization unchanged and must be
    /// handled by whatever reads it.
    /// </summary>
    public class ProtectRuleConfiguration
    {
        [JsonProperty("mode")] public string Mode { get; set; }
    }

    /// <summary>
    /// Masking policy for sensitive data. MaskHttpBody being null means the key was absent, which
    /// is distinct from false.
    /// </summary>
    public class SensitiveDataPolicy
    {
        [JsonProperty("mask_http_body")] public bool? MaskHttpBody { get; set; }

        /// <summary>
        /// Rule list keyed "rules"; it is null when absent.
        /// </summary>
        [JsonProperty("rules")] public List<SensitiveDataRule> Rules { get; set; }
    }

    /// <summary>
    /// Root of the server-wide payload. Like ApplicationSettings it has "protect" and "assess"
    /// keys, but it binds them to different types (ServerSettingsProtect and ServerSettingsAssess),
    /// so objects of one root cannot stand in for the other.
    /// </summary>
    public class ServerSettings
    {
        [JsonProperty("logger")] public LogSettings Logger { get; set; }

        /// <summary>
        /// Bound to the underscore key "security_logger", separate from "logger".
        /// </summary>
        [JsonProperty("security_logger")] public SecurityLogger SecurityLogger { get; set; }

        [JsonProperty("protect")] public ServerSettingsProtect Protect { get; set; }

        [JsonProperty("assess")] public ServerSettingsAssess Assess { get; set; }
    }

    /// <summary>
    /// Server-wide assess switches. Enable is nullable, so a payload without "enable" yields null
    /// rather than false.
    /// </summary>
    public class ServerSettingsAssess
    { 
        [JsonProperty("enable")] public bool? Enable { get; set; }

        [JsonProperty("sampling")] public ServerSettingsAssessSampling Sampling { get; set; }

        /// <summary>
        /// ReportStacktraces is typed as a string, not a bool, so the value is kept as text and any
        /// comparison is left to the reader.
        /// </summary>
        [JsonProperty("report_stacktraces")] public string ReportStacktraces { get; set; }

        /// <summary>
        /// Sanitizers and Validators both hold CustomAssessRule entries and are told apart only by
        /// their keys.
        /// </summary>
        [JsonProperty("sanitizers")] public List<CustomAssessRule> Sanitizers { get; set; }

        [JsonProperty("validators")] public List<CustomAssessRule> Validators { get; set; }
    }

    /// <summary>
    /// Sampling numbers, all nullable so that absent keys stay null. The three counts are int?, so
    /// a JSON integer larger than Int32.MaxValue makes the whole deserialization throw.
    /// </summary>
    public class ServerSettingsAssessSampling
    { 
        [JsonProperty("enable")] public bool? Enable { get; set; }

        [JsonProperty("baseline")] public int? Baseline { get; set; }

        [JsonProperty("request_frequency")] public int? RequestFrequency { get; set; }

        [JsonProperty("response_frequency")] public int? ResponseFrequency { get; set; }

        /// <summary>
        /// WindowMs is decimal?, so a fractional value such as 1500.5 is kept exactly instead of
        /// being truncated, unlike the int fields above it.
        /// </summary>
        [JsonProperty("window_ms")] public decimal? WindowMs { get; set; }
    }

    /// <summary>
    /// Server-wide protect settings: an on/off flag that is null when absent, rule settings, and a
    /// list of log enhancers.
    /// </summary>
    public class ServerSettingsProtect
    {
        [JsonProperty("enable")] public bool? Enable { get; set; }

        [JsonProperty("rules")] public ServerSettingsProtectRules Rules { get; set; }

        /// <summary>
        /// Bound to the underscore key "log_enhancers"; null when absent and empty for "[]".
        /// </summary>
        [JsonProperty("log_enhancers")] public List<ServerSettingsProtectLogEnhancers> LogEnhancers { get; set; }
    }
}
