/*
 * Turns a JSON object of rule settings into typed AssessRule properties through Newtonsoft.Json,
 * and writes them back out the same way. Each public property reads and writes a private backing
 * field, with no other logic. Its JsonProperty attribute sets the kebab-case key used on the wire,
 * so the C# name and the JSON name can differ. Nothing here is computed, checked or ordered: a
 * caller deserializes an instance and reads the rules it needs, or sets them and serializes. There
 * is no constructor or initializer, so any key missing from the input leaves its property null.
 */
using Newtonsoft.Json;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    /// <summary>
    /// There is no explicit constructor, so Newtonsoft.Json creates the object with the implicit
    /// parameterless one and then assigns each property whose key appears in the JSON. By default
    /// (MissingMemberHandling.Ignore), keys that match no JsonProperty name are skipped without
    /// error. A caller that sets MissingMemberHandling to Error gets an exception for them instead.
    /// Instances share no state with each other.
    /// </summary>
    public class ApplicationSettingsAssess
    {
        /// <summary>
        /// The backing fields are private and carry no attributes, so the serializer never reads or
        /// writes them directly; all access goes through the public properties below. Each field
        /// starts as null and stays null until its property is set, so code reading a rule should
        /// check for null before using it.
        /// </summary>
        private AssessRule _authorizationMissingDeny;
        private AssessRule _authorizationRulesMisordered;
        private AssessRule _autocompleteMissing;
        private AssessRule _cacheControlDisabled;
        private AssessRule _cacheControlsMissing;
        private AssessRule _clickjackingControlMissing;
        private AssessRule _cmdInjection;
        private AssessRule _compilationDebug;
        private AssessRule _cookieFlagsMissing;
        private AssessRule _cryptoBadCiphers;
        private AssessRule _cryptoBadMac;
        private AssessRule _cryptoWeakRandomness;
        private AssessRule _cspHeaderInsecure;
        private AssessRule _cspHeaderMissing;
        private AssessRule _csrf;
        private AssessRule _customErrorsOff;
        private AssessRule _escapeTemplatesOff;
        private AssessRule _eventValidationDisabled;
        private AssessRule _expressionLanguageInjection;
        private AssessRule _formsAuthProtection;
        private AssessRule _formsAuthRedirect;
        private AssessRule _formsAuthSsl;
        private AssessRule _hardcodedKey;
        private AssessRule _hardcodedPassword;
        private AssessRule _headerCheckingDisabled;
        private AssessRule _headerInjection;
        private AssessRule _hqlInjection;
        private AssessRule _hstsHeaderMissing;
        private AssessRule _httpOnlyDisabled;
        private AssessRule _httponly;
        private AssessRule _insecureAuthProtocol;
        private AssessRule _insecureJspAccess;
        private AssessRule _insecureSocketFactory;
        private AssessRule _ldapInjection;
        private AssessRule _logInjection;
        private AssessRule _maxRequestLength;
        private AssessRule _nosqlInjection;
        private AssessRule _overlyPermissiveCrossDomainPolicy;
        private AssessRule _parameterPollution;
        private AssessRule _pathTraversal;
        private AssessRule _plaintextConnStrings;
        private AssessRule _railsHttpOnlyDisabled;
        private AssessRule _redos;
        private AssessRule _reflectedXss;
        private AssessRule _reflectionInjection;
        private AssessRule _requestValidationControlDisabled;
        private AssessRule _requestValidationDisabled;
        private AssessRule _roleManagerProtection;
        private AssessRule _roleManagerSsl;
        private AssessRule _secureFlagMissing;
        private AssessRule _sessionRegenerate;
        private AssessRule _sessionRewriting;
        private AssessRule _sessionTimeout;
        private AssessRule _smtpInjection;
        private AssessRule _springUncheckedAutobinding;
        private AssessRule _sqlInjection;
        private AssessRule _ssrf;
        private AssessRule _storedXss;
        private AssessRule _traceEnabled;
        private AssessRule _traceEnabledAspx;
        private AssessRule _trustBoundaryViolation;
        private AssessRule _unsafeCodeExecution;
        private AssessRule _unsafeReadline;
        private AssessRule _unsafeXmlDecode;
        private AssessRule _untrustedDeserialization;
        private AssessRule _unvalidatedForward;
        private AssessRule _unvalidatedRedirect;
        private AssessRule _verbTampering;
        private AssessRule _versionHeaderEnabled;
        private AssessRule _viewstateEncryptionDisabled;
        private AssessRule _viewstateMacDisabled;
        private AssessRule _wcfDetectReplays;
        private AssessRule _wcfExceptionDetails;
        private AssessRule _wcfMetadataEnabled;
        private AssessRule _weakMembershipConfig;
        private AssessRule _xPoweredByHeader;
        private AssessRule _xcontenttypeHeaderMissing;
        private AssessRule _xpathInjection;
        private AssessRule _xxe;
        private AssessRule _xxssprotectionHeaderDisabled;

        /// <summary>
        /// The string in JsonProperty is the only link between property and key. Renaming the C#
        /// property leaves the wire format unchanged, but editing the string changes which key is
        /// read and written. When reading, Newtonsoft first looks for an exact key match and then
        /// falls back to a case-insensitive match.
        /// </summary>
        [JsonProperty("authorization-missing-deny")]
        public AssessRule AuthorizationMissingDeny
        {
            get => _authorizationMissingDeny;
            set => _authorizationMissingDeny = value;
        }

        /// <summary>
        /// The accessors only pass the value through. Assigning null clears the rule, and
        /// serializing afterwards writes "authorization-rules-misordered": null unless the
        /// serializer's NullValueHandling is set to Ignore. Deserializing a JSON null for this key
        /// also stores null here.
        /// </summary>
        [JsonProperty("authorization-rules-misordered")]
        public AssessRule AuthorizationRulesMisordered
        {
            get => _authorizationRulesMisordered;
            set => _authorizationRulesMisordered = value;
        }

        [JsonProperty("autocomplete-missing")]
        public AssessRule AutocompleteMissing { get => _autocompleteMissing; set => _autocompleteMissing = value; }
        /// <summary>
        /// An attribute binds to the next member declaration even across a blank line, so
        /// "cache-control-disabled" applies to CacheControlDisabled below. If another member were
        /// inserted between the attribute and this property, the key would move to that member.
        /// </summary>
        [JsonProperty("cache-control-disabled")]

        public AssessRule CacheControlDisabled { get => _cacheControlDisabled; set => _cacheControlDisabled = value; }
        /// <summary>
        /// Same blank-line layout: "cache-controls-missing" belongs to CacheControlsMissing. It is
        /// a different key from "cache-control-disabled" above, so a JSON object can carry either,
        /// both or neither, and each lands in its own field.
        /// </summary>
        [JsonProperty("cache-controls-missing")]

        public AssessRule CacheControlsMissing { get => _cacheControlsMissing; set => _cacheControlsMissing = value; }

        [JsonProperty("clickjacking-control-missing")]
        public AssessRule ClickjackingControlMissing
        {
            get => _clickjackingControlMissing;
            set => _clickjackingControlMissing = value;
        }

        /// <summary>
        /// The one-line expression-bodied accessors behave the same as the multi-line ones
        /// elsewhere in the class. The layout has no effect on serialization or on what the getter
        /// and setter do.
        /// </summary>
        [JsonProperty("cmd-injection")]
        public AssessRule CmdInjection { get => _cmdInjection; set => _cmdInjection = value; }
        [JsonProperty("compilation-debug")]

        public AssessRule CompilationDebug { get => _compilationDebug; set => _compilationDebug = value; }
        [JsonProperty("cookie-flags-missing")]

        public AssessRule CookieFlagsMissing { get => _cookieFlagsMissing; set => _cookieFlagsMissing = value; }
        [JsonProperty("crypto-bad-ciphers")]

        public AssessRule CryptoBadCiphers { get => _cryptoBadCiphers; set => _cryptoBadCiphers = value; }

        /// <summary>
        /// A key present with a JSON null and a key left out both leave this property null after
        /// deserialization. Code reading the model cannot tell those two inputs apart from the
        /// property alone.
        /// </summary>
        [JsonProperty("crypto-bad-mac")]
        public AssessRule CryptoBadMac
        {
            get => _cryptoBadMac;
            set => _cryptoBadMac = value;
        }

        [JsonProperty("crypto-weak-randomness")]
        public AssessRule CryptoWeakRandomness
        {
            get => _cryptoWeakRandomness;
            set => _cryptoWeakRandomness = value;
        }

        [JsonProperty("csp-header-insecure")]
        public AssessRule CspHeaderInsecure
        {
            get => _cspHeaderInsecure;
            set => _cspHeaderInsecure = value;
        }

        [JsonProperty("csp-header-missing")]
        public AssessRule CspHeaderMissing
        {
            get => _cspHeaderMissing;
            set => _cspHeaderMissing = value;
        }

        /// <summary>
        /// Here the JSON key equals the property name in lowercase, but the explicit attribute
        /// keeps the key fixed at "csrf" even if the property is renamed later.
        /// </summary>
        [JsonProperty("csrf")]
        public AssessRule Csrf
        {
            get => _csrf;
            set => _csrf = value;
        }

        [JsonProperty("custom-errors-off")]
        public AssessRule CustomErrorsOff
        {
            get => _customErrorsOff;
            set => _customErrorsOff = value;
        }

        [JsonProperty("escape-templates-off")]
        public AssessRule EscapeTemplatesOff
        {
            get => _escapeTemplatesOff;
            set => _escapeTemplatesOff = value;
        }

        [JsonProperty("event-validation-disabled")]
        public AssessRule EventValidationDisabled
        {
            get => _eventValidationDisabled;
            set => _eventValidationDisabled = value;
        }

        [JsonProperty("expression-language-injection")]
        public AssessRule ExpressionLanguageInjection
        {
            get => _expressionLanguageInjection;
            set => _expressionLanguageInjection = value;
        }

        /// <summary>
        /// The keys "forms-auth-protection", "forms-auth-redirect" and "forms-auth-ssl" map to
        /// three separate fields. Setting one has no effect on the other two.
        /// </summary>
        [JsonProperty("forms-auth-protection")]
        public AssessRule FormsAuthProtection { get => _formsAuthProtection; set => _formsAuthProtection = value; }
        [JsonProperty("forms-auth-redirect")]

        public AssessRule FormsAuthRedirect { get => _formsAuthRedirect; set => _formsAuthRedirect = value; }
        [JsonProperty("forms-auth-ssl")]

        public AssessRule FormsAuthSsl { get => _formsAuthSsl; set => _formsAuthSsl = value; }
        [JsonProperty("hardcoded-key")]

        public AssessRule HardcodedKey { get => _hardcodedKey; set => _hardcodedKey = value; }
        /// <summary>
        /// "hardcoded-key" and "hardcoded-password" are separate keys with separate fields, so each
        /// must be present in the JSON to be filled.
        /// </summary>
        [JsonProperty("hardcoded-password")]

        public AssessRule HardcodedPassword { get => _hardcodedPassword; set => _hardcodedPassword = value; }

        [JsonProperty("header-checking-disabled")]
        public AssessRule HeaderCheckingDisabled
        {
            get => _headerCheckingDisabled;
            set => _headerCheckingDisabled = value;
        }

        [JsonProperty("header-injection")]
        public AssessRule HeaderInjection
        {
            get => _headerInjection;
            set => _headerInjection = value;
        }

        [JsonProperty("hql-injection")]
        public AssessRule HqlInjection { get => _hqlInjection; set => _hqlInjection = value; }
        [JsonProperty("hsts-header-missing")]

        public AssessRule HstsHeaderMissing { get => _hstsHeaderMissing; set => _hstsHeaderMissing = value; }
        /// <summary>
        /// "http-only-disabled" maps here, while "httponly" maps to Httponly just below and
        /// "rails-http-only-disabled" to RailsHttpOnlyDisabled further down. These are three
        /// distinct keys. A JSON object carrying only one of them leaves the other two properties
        /// null.
        /// </summary>
        [JsonProperty("http-only-disabled")]

        public AssessRule HttpOnlyDisabled { get => _httpOnlyDisabled; set => _httpOnlyDisabled = value; }
        /// <summary>
        /// The property name Httponly matches its key "httponly" exactly, apart from case.
        /// </summary>
        [JsonProperty("httponly")]

        public AssessRule Httponly { get => _httponly; set => _httponly = value; }

        [JsonProperty("insecure-auth-protocol")]
        public AssessRule InsecureAuthProtocol
        {
            get => _insecureAuthProtocol;
            set => _insecureAuthProtocol = value;
        }

        [JsonProperty("insecure-jsp-access")]
        public AssessRule InsecureJspAccess
        {
            get => _insecureJspAccess;
            set => _insecureJspAccess = value;
        }

        [JsonProperty("insecure-socket-factory")]
        public AssessRule InsecureSocketFactory
        {
            get => _insecureSocketFactory;
            set => _insecureSocketFactory = value;
        }

        [JsonProperty("ldap-injection")]
        public AssessRule LdapInjection
        {
            get => _ldapInjection;
            set => _ldapInjection = value;
        }

        [JsonProperty("log-injection")]
        public AssessRule LogInjection
        {
            get => _logInjection;
            set => _logInjection = value;
        }

        /// <summary>
        /// Like every other key, "max-request-length" is read as an AssessRule, not as a number.
        /// Its value is whatever object shape AssessRule defines.
        /// </summary>
        [JsonProperty("max-request-length")]
        public AssessRule MaxRequestLength
        {
            get => _maxRequestLength;
            set => _maxRequestLength = value;
        }

        [JsonProperty("nosql-injection")]
        public AssessRule NosqlInjection
        {
            get => _nosqlInjection;
            set => _nosqlInjection = value;
        }

        [JsonProperty("overly-permissive-cross-domain-policy")]
        public AssessRule OverlyPermissiveCrossDomainPolicy
        {
            get => _overlyPermissiveCrossDomainPolicy;
            set => _overlyPermissiveCrossDomainPolicy = value;
        }

        [JsonProperty("parameter-pollution")]
        public AssessRule ParameterPollution
        {
            get => _parameterPollution;
            set => _parameterPollution = value;
        }
        /// <summary>
        /// The attribute is again separated from its property by a blank line, and it still applies
        /// to PathTraversal. Keep the attribute directly ahead of the property declaration when
        /// editing.
        /// </summary>
        [JsonProperty("path-traversal")]

        public AssessRule PathTraversal { get => _pathTraversal; set => _pathTraversal = value; }
        [JsonProperty("plaintext-conn-strings")]

        public AssessRule PlaintextConnStrings { get => _plaintextConnStrings; set => _plaintextConnStrings = value; }

        [JsonProperty("rails-http-only-disabled")]
        public AssessRule RailsHttpOnlyDisabled
        {
            get => _railsHttpOnlyDisabled;
            set => _railsHttpOnlyDisabled = value;
        }

        /// <summary>
        /// The key "redos" is a single lowercase word, matched exactly first and then
        /// case-insensitively, as with all keys here.
        /// </summary>
        [JsonProperty("redos")]
        public AssessRule Redos
        {
            get => _redos;
            set => _redos = value;
        }

        [JsonProperty("reflected-xss")]
        public AssessRule ReflectedXss
        {
            get => _reflectedXss;
            set => _reflectedXss = value;
        }

        [JsonProperty("reflection-injection")]
        public AssessRule ReflectionInjection
        {
            get => _reflectionInjection;
            set => _reflectionInjection = value;
        }

        /// <summary>
        /// "request-validation-control-disabled" and "request-validation-disabled" (next) differ
        /// only by "-control". They are separate keys, so a typo that drops or adds that segment
        /// fills the other property and leaves this one null.
        /// </summary>
        [JsonProperty("request-validation-control-disabled")]
        public AssessRule RequestValidationControlDisabled
        {
            get => _requestValidationControlDisabled;
            set => _requestValidationControlDisabled = value;
        }

        [JsonProperty("request-validation-disabled")]
        public AssessRule RequestValidationDisabled
        {
            get => _requestValidationDisabled;
            set => _requestValidationDisabled = value;
        }

        [JsonProperty("role-manager-protection")]
        public AssessRule RoleManagerProtection
        {
            get => _roleManagerProtection;
            set => _roleManagerProtection = value;
        }

        [JsonProperty("role-manager-ssl")]
        public AssessRule RoleManagerSsl
        {
            get => _roleManagerSsl;
            set => _roleManagerSsl = value;
        }

        [JsonProperty("secure-flag-missing")]
        public AssessRule SecureFlagMissing
        {
            get => _secureFlagMissing;
            set => _secureFlagMissing = value;
        }

        /// <summary>
        /// "session-regenerate", "session-rewriting" and "session-timeout" each map to their own
        /// field. Keep the keys spelled exactly as shown.
        /// </summary>
        [JsonProperty("session-regenerate")]
        public AssessRule SessionRegenerate
        {
            get => _sessionRegenerate;
            set => _sessionRegenerate = value;
        }

        [JsonProperty("session-rewriting")]
        public AssessRule SessionRewriting { get => _sessionRewriting; set => _sessionRewriting = value; }
        [JsonProperty("session-timeout")]

        public AssessRule SessionTimeout { get => _sessionTimeout; set => _sessionTimeout = value; }
        [JsonProperty("smtp-injection")]

        public AssessRule SmtpInjection { get => _smtpInjection; set => _smtpInjection = value; }

        [JsonProperty("spring-unchecked-autobinding")]
        public AssessRule SpringUncheckedAutobinding
        {
            get => _springUncheckedAutobinding;
            set => _springUncheckedAutobinding = value;
        }

        [JsonProperty("sql-injection")]
        public AssessRule SqlInjection { get => _sqlInjection; set => _sqlInjection = value; }
        [JsonProperty("ssrf")]

        public AssessRule Ssrf { get => _ssrf; set => _ssrf = value; }
        [JsonProperty("stored-xss")]

        public AssessRule StoredXss { get => _storedXss; set => _storedXss = value; }
        /// <summary>
        /// "trace-enabled" here and "trace-enabled-aspx" below are separate keys. Input carrying
        /// only the longer key does not fill TraceEnabled.
        /// </summary>
        [JsonProperty("trace-enabled")]

        public AssessRule TraceEnabled { get => _traceEnabled; set => _traceEnabled = value; }
        [JsonProperty("trace-enabled-aspx")]

        public AssessRule TraceEnabledAspx { get => _traceEnabledAspx; set => _traceEnabledAspx = value; }

        [JsonProperty("trust-boundary-violation")]
        public AssessRule TrustBoundaryViolation
        {
            get => _trustBoundaryViolation;
            set => _trustBoundaryViolation = value;
        }

        [JsonProperty("unsafe-code-execution")]
        public AssessRule UnsafeCodeExecution
        {
            get => _unsafeCodeExecution;
            set => _unsafeCodeExecution = value;
        }

        [JsonProperty("unsafe-readline")]
        public AssessRule UnsafeReadline
        {
            get => _unsafeReadline;
            set => _unsafeReadline = value;
        }

        [JsonProperty("unsafe-xml-decode")]
        public AssessRule UnsafeXmlDecode
        {
            get => _unsafeXmlDecode;
            set => _unsafeXmlDecode = value;
        }

        [JsonProperty("untrusted-deserialization")]
        public AssessRule UntrustedDeserialization
        {
            get => _untrustedDeserialization;
            set => _untrustedDeserialization = value;
        }

        [JsonProperty("unvalidated-forward")]
        public AssessRule UnvalidatedForward
        {
            get => _unvalidatedForward;
            set => _unvalidatedForward = value;
        }

        [JsonProperty("unvalidated-redirect")]
        public AssessRule UnvalidatedRedirect
        {
            get => _unvalidatedRedirect;
            set => _unvalidatedRedirect = value;
        }

        /// <summary>
        /// The one-line form for VerbTampering has the same pass-through behavior as the expanded
        /// properties around it.
        /// </summary>
        [JsonProperty("verb-tampering")]
        public AssessRule VerbTampering { get => _verbTampering; set => _verbTampering = value; }

        [JsonProperty("version-header-enabled")]
        public AssessRule VersionHeaderEnabled
        {
            get => _versionHeaderEnabled;
            set => _versionHeaderEnabled = value;
        }
        /// <summary>
        /// The accessor body is split across two lines with inline braces. This is only layout; the
        /// attribute above still binds to ViewstateEncryptionDisabled.
        /// </summary>
        [JsonProperty("viewstate-encryption-disabled")]

        public AssessRule ViewstateEncryptionDisabled { get => _viewstateEncryptionDisabled;
            set => _viewstateEncryptionDisabled = value; }
        /// <summary>
        /// "viewstate-mac-disabled" is independent of "viewstate-encryption-disabled". Setting one
        /// property leaves the other untouched.
        /// </summary>
        [JsonProperty("viewstate-mac-disabled")]

        public AssessRule ViewstateMacDisabled { get => _viewstateMacDisabled; set => _viewstateMacDisabled = value; }

        /// <summary>
        /// The three "wcf-" keys (detect-replays, exception-details, metadata-enabled) each map to
        /// a separate field and are read independently.
        /// </summary>
        [JsonProperty("wcf-detect-replays")]
        public AssessRule WcfDetectReplays
        {
            get => _wcfDetectReplays;
            set => _wcfDetectReplays = value;
        }

        [JsonProperty("wcf-exception-details")]
        public AssessRule WcfExceptionDetails
        {
            get => _wcfExceptionDetails;
            set => _wcfExceptionDetails = value;
        }

        [JsonProperty("wcf-metadata-enabled")]
        public AssessRule WcfMetadataEnabled
        {
            get => _wcfMetadataEnabled;
            set => _wcfMetadataEnabled = value;
        }

        [JsonProperty("weak-membership-config")]
        public AssessRule WeakMembershipConfig
        {
            get => _weakMembershipConfig;
            set => _weakMembershipConfig = value;
        }

        [JsonProperty("x-powered-by-header")]
        public AssessRule XPoweredByHeader
        {
            get => _xPoweredByHeader;
            set => _xPoweredByHeader = value;
        }
        /// <summary>
        /// The key is spelled "xcontenttype-header-missing", with no hyphens inside "xcontenttype".
        /// Input using "x-content-type-header-missing" would match no property, be skipped under
        /// the default missing-member handling, and leave this property null.
        /// </summary>
        [JsonProperty("xcontenttype-header-missing")]

        public AssessRule XcontenttypeHeaderMissing { get => _xcontenttypeHeaderMissing;
            set => _xcontenttypeHeaderMissing = value; }
        [JsonProperty("xpath-injection")]

        public AssessRule XpathInjection { get => _xpathInjection; set => _xpathInjection = value; }
        /// <summary>
        /// "xxe" is matched like the other short keys; an uppercase "XXE" in the input would still
        /// bind through the case-insensitive fallback.
        /// </summary>
        [JsonProperty("xxe")]

        public AssessRule Xxe { get => _xxe; set => _xxe = value; }

        /// <summary>
        /// The key "xxssprotection-header-disabled" follows the same run-together spelling as
        /// "xcontenttype" above, and the JSON must use it as shown. A new rule added to this class
        /// needs three parts: a private field, a public property over it, and a JsonProperty with
        /// the exact key.
        /// </summary>
        [JsonProperty("xxssprotection-header-disabled")]
        public AssessRule XxssprotectionHeaderDisabled
        {
            get => _xxssprotectionHeaderDisabled;
            set => _xxssprotectionHeaderDisabled = value;
        }

    }
}
