/*
 * Defines the string identifiers for findings as compile-time constants, grouped into
 * configuration checks, response and header rules, crypto rules and injection rules. Because they
 * are const, each value is copied into any assembly that uses it when that assembly compiles, so
 * changing a value means rebuilding those callers too. The one piece of shared state is
 * ResponseRuleNames, a static HashSet that holds exactly the fourteen header rule constants and
 * none of the configuration, crypto or injection ones. The set uses the default string comparer,
 * so its lookups are ordinal and case-sensitive.
 */
using System.Collections.Generic;

namespace DalteNo.TeamServerMessages {
    /// <summary>
    /// Security constants for Findings
    /// </summary>
    public static class FindingConstants {
        // security constants
        public const string AuthorizationMissingDeny = "authorization-missing-deny";
        public const string AuthorizationRulesMisordered = "authorization-rules-misordered";
        /// <summary>
        /// Distinct from CacheControlRuleName, whose value is "cache-controls-missing"; only that
        /// one is a member of ResponseRuleNames.
        /// </summary>
        public const string CacheControlDisabled = "cache-control-disabled";
        public const string CompilationDebug = "compilation-debug";
        public const string CustomErrorsOff = "custom-errors-off";
        public const string EventValidationDisabled = "event-validation-disabled";
        public const string FormsAuthProtection = "forms-auth-protection";
        public const string FormsAuthRedirect = "forms-auth-redirect";
        public const string FormsAuthSsl = "forms-auth-ssl";
        public const string HeaderCheckingDisabled = "header-checking-disabled";
        /// <summary>
        /// Not the same identifier as HttpOnlyMissingRuleName, whose value is just "httponly"; this
        /// value is not in ResponseRuleNames.
        /// </summary>
        public const string HttpOnlyDisabled = "http-only-disabled";
        public const string MaxRequestLength = "max-request-length";
        public const string OverlyPermissiveCrossDomainPolicy = "overly-permissive-cross-domain-policy";
        public const string VerbTampering = "verb-tampering";
        /// <summary>
        /// The identifier capitalizes "PlainText", but the value writes it as one lowercase word,
        /// "plaintext"; the string value is what identifies the finding.
        /// </summary>
        public const string PlainTextConnStrings = "plaintext-conn-strings";
        public const string RequestValidationDisabled = "request-validation-disabled";
        public const string RequestValidationControlDisabled = "request-validation-control-disabled";
        public const string RoleManagerProtection = "role-manager-protection";
        public const string RoleManagerSsl = "role-manager-ssl";
        public const string SessionRewriting = "session-rewriting";
        public const string SessionTimeout = "session-timeout";
        /// <summary>
        /// The identifier is shortened, but the value spells out "session-regenerate".
        /// </summary>
        public const string SessionRegen = "session-regenerate";
        public const string TraceEnabled = "trace-enabled";
        /// <summary>
        /// A separate identifier from TraceEnabled, so the two values never match each other in a
        /// string comparison.
        /// </summary>
        public const string TraceEnabledAspx = "trace-enabled-aspx";
        public const string VersionHeaderEnabled = "version-header-enabled";
        public const string ViewstateMacDisabled = "viewstate-mac-disabled";
        public const string ViewstateEncryptionDisabled = "viewstate-encryption-disabled";
        public const string WeakMembershipConfig = "weak-membership-config";
        public const string WcfDetectReplays = "wcf-detect-replays";
        public const string WcfExceptionDetails = "wcf-exception-details";
        public const string WcfMetadataEnabled = "wcf-metadata-enabled";

        /// <summary>
        /// Security Headers constants
        /// </summary>
        public const string ClickjackRuleName = "clickjacking-control-missing";
        /// <summary>
        /// The value uses the plural "controls", unlike the singular in CacheControlDisabled's
        /// value, so the two never compare equal.
        /// </summary>
        public const string CacheControlRuleName = "cache-controls-missing";
        public const string AutocompleteMissingRuleName = "autocomplete-missing";
        /// <summary>
        /// Unlike most header rule values, this one has no "-missing" suffix, so a match on that
        /// suffix would not find it.
        /// </summary>
        public const string HttpOnlyMissingRuleName = "httponly";
        public const string SecureFlagMissingRuleName = "secure-flag-missing";
        public const string InsecureAuthRuleName = "insecure-auth-protocol";
        public const string ParamPollutionRuleName = "parameter-pollution";
        public const string CspHeaderMissingRuleName = "csp-header-missing";
        public const string CspHeaderInsecureRuleName = "csp-header-insecure";
        public const string XxssProtectionHeaderRuleName = "xxssprotection-header-disabled";
        public const string XContentTypeHeaderMissingRuleName = "xcontenttype-header-missing";
        public const string HstsHeaderMissingRuleName = "hsts-header-missing";
        public const string XPoweredByHeaderRuleName = "x-powered-by-header";
        /// <summary>
        /// Each of the fourteen constants from ClickjackRuleName down to here appears in
        /// ResponseRuleNames; a new header rule added here stays out of that set until it is also
        /// listed there.
        /// </summary>
        public const string CookieFlagsMissingRuleName = "cookie-header-missing-flags";

        // encryption
        public const string CryptoBadMacRuleName = "crypto-bad-mac";
        /// <summary>
        /// The crypto rules below, and the injection rules after them, are left out of
        /// ResponseRuleNames.
        /// </summary>
        public const string CryptoBadCiphersRuleName = "crypto-bad-ciphers";

        // injection rules
        public const string CmdInjectionRuleName = "cmd-injection";
        public const string HeaderInjectionRuleName = "header-injection";
        public const string LdapInjectionRuleName = "ldap-injection";
        public const string LogInjectionRuleName = "log-injection";
        public const string NosqlInjectionRuleName = "nosql-injection";
        public const string PathTraversalRuleName = "path-traversal";
        public const string ReflectedXssRuleName = "reflected-xss";
        public const string ReflectionInjectionRuleName = "reflection-injection";
        public const string SsrfRuleName = "ssrf";
        public const string SmtpInjectionRuleName = "smtp-injection";
        public const string SqlInjectionRuleName = "sql-injection";
        public const string StoredXssRuleName = "stored-xss";
        public const string TrustBoundaryViolationRuleName = "trust-boundary-violation";
        public const string UnsafeCodeExecutionRuleName = "unsafe-code-execution";
        public const string UntrustedDeserializationRuleName = "untrusted-deserialization";
        public const string UnvalidatedForwardRuleName = "unvalidated-forward";
        public const string UnvalidatedRedirectRuleName = "unvalidated-redirect";
        public const string XpathInjectionRuleName = "xpath-injection";
        public const string XxeRuleName = "xxe";
        /// <summary>
        /// Placed with the injection rules but prefixed "crypto-" like the encryption group; it is
        /// not in ResponseRuleNames either.
        /// </summary>
        public const string CryptoWeakRandomRuleName = "crypto-weak-randomness";

        /// <summary>
        /// List of all security header rules. 
        /// </summary>
        public static readonly HashSet<string> ResponseRuleNames = new HashSet<string> {
          ClickjackRuleName,
          CacheControlRuleName,
          AutocompleteMissingRuleName,
          HttpOnlyMissingRuleName,
          SecureFlagMissingRuleName,
          InsecureAuthRuleName,
          ParamPollutionRuleName,
          CspHeaderMissingRuleName,
          CspHeaderInsecureRuleName,
          XxssProtectionHeaderRuleName,
          XContentTypeHeaderMissingRuleName,
          HstsHeaderMissingRuleName,
          XPoweredByHeaderRuleName,
          CookieFlagsMissingRuleName,
        };
    }
}
