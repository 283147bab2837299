/*
 * String identifiers for findings and rules, in two groups of constants plus one lookup set. The
 * first group names configuration findings, such as trace or custom-error settings, and the
 * second, under the rules comment, names rule identifiers. ResponseRuleNames holds fourteen of the
 * rule names, from clickjacking through cookie flags. The crypto, injection, XSS, deserialization,
 * redirect and weak-randomness rules are not in it, so a membership test returns false for them.
 * The set uses the default string comparer, so lookups are ordinal and case-sensitive.
 */
using System.Collections.Generic;

namespace DalteNo.TeamServerMessages
{
    public static class FindingConstants
    {
        /// <summary>
        /// These are const fields, so C# copies each value into every assembly that reads it at
        /// compile time. If you change a value, you must rebuild those assemblies, or they keep the
        /// old string.
        /// </summary>
        public const string AuthorizationMissingDeny = "authorization-missing-deny";
        public const string AuthorizationRulesMisordered = "authorization-rules-misordered";
        public const string CacheControlDisabled = "cache-control-disabled";
        public const string CompilationDebug = "compilation-debug";
        public const string CustomErrorsOff = "custom-errors-off";
        public const string EventValidationDisabled = "event-validation-disabled";
        public const string FormsAuthProtection = "forms-auth-protection";
        public const string FormsAuthRedirect = "forms-auth-redirect";
        public const string FormsAuthSsl = "forms-auth-ssl";
        public const string HeaderCheckingDisabled = "header-checking-disabled";
        /// <summary>
        /// This value is not the same string as HttpOnlyMissingRuleName ("httponly"), so a
        /// comparison between the two never matches.
        /// </summary>
        public const string HttpOnlyDisabled = "http-only-disabled";
        public const string MaxRequestLength = "max-request-length";
        public const string OverlyPermissiveCrossDomainPolicy = "overly-permissive-cross-domain-policy";
        public const string VerbTampering = "verb-tampering";
        /// <summary>
        /// The field name and its value are spelled differently ("PlainText" against
        /// "plaintext-conn-strings"). Any lookup or match must use the value.
        /// </summary>
        public const string PlainTextConnStrings = "plaintext-conn-strings";
        public const string RequestValidationDisabled = "request-validation-disabled";
        public const string RequestValidationControlDisabled = "request-validation-control-disabled";
        public const string RoleManagerProtection = "role-manager-protection";
        public const string RoleManagerSsl = "role-manager-ssl";
        public const string SessionRewriting = "session-rewriting";
        public const string SessionTimeout = "session-timeout";
        public const string SessionRegen = "session-regenerate";
        public const string TraceEnabled = "trace-enabled";
        public const string TraceEnabledAspx = "trace-enabled-aspx";
        public const string VersionHeaderEnabled = "version-header-enabled";
        public const string ViewstateMacDisabled = "viewstate-mac-disabled";
        public const string ViewstateEncryptionDisabled = "viewstate-encryption-disabled";
        public const string WeakMembershipConfig = "weak-membership-config";
        public const string WcfDetectReplays = "wcf-detect-replays";
        public const string WcfExceptionDetails = "wcf-exception-details";
        public const string WcfMetadataEnabled = "wcf-metadata-enabled";

        // rules
        public const string ClickjackRuleName = "clickjacking-control-missing";
        /// <summary>
        /// Rule-name values follow no single pattern: some end in "-missing" and some have no
        /// suffix. Compare against the constant itself, never against a name built from parts.
        /// </summary>
        public const string CacheControlRuleName = "cache-controls-missing";
        public const string AutocompleteMissingRuleName = "autocomplete-missing";
        /// <summary>
        /// This rule name is the only value in this group that is a single bare word.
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
        public const string CookieFlagsMissingRuleName = "cookie-header-missing-flags";
        /// <summary>
        /// Neither crypto rule is in ResponseRuleNames, so the set does not treat them as response
        /// rules.
        /// </summary>
        public const string CryptoBadMacRuleName = "crypto-bad-mac";
        public const string CryptoBadCiphersRuleName = "crypto-bad-ciphers";
        /// <summary>
        /// None of the injection rules, from here down to the end of the group, is in
        /// ResponseRuleNames.
        /// </summary>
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
        public const string CryptoWeakRandomRuleName = "crypto-weak-randomness";

        // sets

        public static readonly HashSet<string> ResponseRuleNames = new HashSet<string>
        {
            ClickjackRuleName, CacheControlRuleName, AutocompleteMissingRuleName, HttpOnlyMissingRuleName,
            SecureFlagMissingRuleName, InsecureAuthRuleName, ParamPollutionRuleName, CspHeaderInsecureRuleName,
            CspHeaderMissingRuleName, XxssProtectionHeaderRuleName, XContentTypeHeaderMissingRuleName,
            HstsHeaderMissingRuleName, XPoweredByHeaderRuleName, CookieFlagsMissingRuleName
        };
    }
}
