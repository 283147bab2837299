/*
 * Defines the string identifiers used for configuration findings and for rule names, plus
 * RESPONSE_RULE_NAMES, a set that groups the rule names tied to response headers. Every member is
 * static, so the class is only used through these names. Identifiers are matched as exact strings,
 * and the set uses the default string comparer, so lookups are ordinal and case-sensitive. The
 * values are const, so they are compiled into any code that references them, and changing one
 * means rebuilding that code too.
 */
using System.Collections.Generic;

namespace DalteNo.TeamServerMessages
{
    public static class FindingConstants
    {
        /// <summary>
        /// Identifiers for configuration findings; each value is the constant name in lower case
        /// with hyphens, except where a comment below notes otherwise.
        /// </summary>
        public const string AUTHORIZATION_MISSING_DENY = "authorization-missing-deny";
        public const string AUTHORIZATION_RULES_MISORDERED = "authorization-rules-misordered";
        public const string CACHE_CONTROL_DISABLED = "cache-control-disabled";
        public const string COMPILATION_DEBUG = "compilation-debug";
        /// <summary>
        /// The _ID suffix here, and on REQUEST_VALIDATION_CONTROL_DISABLED_ID and TRACE_ENABLED_ID,
        /// is not part of the value: this one is custom-errors-off.
        /// </summary>
        public const string CUSTOM_ERRORS_OFF_ID = "custom-errors-off";
        public const string EVENT_VALIDATION_DISABLED = "event-validation-disabled";
        public const string FORMS_AUTH_PROTECTION = "forms-auth-protection";
        public const string FORMS_AUTH_REDIRECT = "forms-auth-redirect";
        public const string FORMS_AUTH_SSL = "forms-auth-ssl";
        public const string HEADER_CHECKING_DISABLED = "header-checking-disabled";
        public const string HTTP_ONLY_DISABLED = "http-only-disabled";
        public const string MAX_REQUEST_LENGTH = "max-request-length";
        public const string PLAINTEXT_CONN_STRINGS = "plaintext-conn-strings";
        public const string REQUEST_VALIDATION_DISABLED = "request-validation-disabled";
        public const string REQUEST_VALIDATION_CONTROL_DISABLED_ID = "request-validation-control-disabled";
        public const string ROLE_MANAGER_PROTECTION = "role-manager-protection";
        public const string ROLE_MANAGER_SSL = "role-manager-ssl";
        public const string SESSION_REWRITING = "session-rewriting";
        public const string SESSION_TIMEOUT = "session-timeout";
        /// <summary>
        /// The name is shortened to SESSION_REGEN but the value spells out session-regenerate, so
        /// search by value when tracing where it is used.
        /// </summary>
        public const string SESSION_REGEN = "session-regenerate";
        public const string TRACE_ENABLED_ID = "trace-enabled";
        /// <summary>
        /// Kept apart from TRACE_ENABLED_ID; the two values differ only by the -aspx suffix, so
        /// exact matching treats them as different findings.
        /// </summary>
        public const string TRACE_ENABLED_ASPX = "trace-enabled-aspx";
        public const string VERSION_HEADER_ENABLED = "version-header-enabled";
        public const string VIEWSTATE_MAC_DISABLED = "viewstate-mac-disabled";
        public const string VIEWSTATE_ENCRYPTION_DISABLED = "viewstate-encryption-disabled";
        public const string WEAK_MEMBERSHIP_CONFIG = "weak-membership-config";
        public const string WCF_DETECT_REPLAYS = "wcf-detect-replays";
        public const string WCF_EXCEPTION_DETAILS = "wcf-exception-details";
        public const string WCF_METADATA_ENABLED = "wcf-metadata-enabled";

        /* RULE CONSTANTS START */

        // MARK: Response - rules that act on headers we (or other libraries) added into the response.

        public const string CLICKJACK_RULE_NAME              = "clickjacking-control-missing";
        /// <summary>
        /// Close to CACHE_CONTROL_DISABLED above but a different string, cache-controls-missing, so
        /// the finding and the rule name never compare equal.
        /// </summary>
        public const string CACHE_CONTROL_RULE_NAME          = "cache-controls-missing";
        public const string AUTOCOMPLETE_MISSING_RULE_NAME   = "autocomplete-missing";
        /// <summary>
        /// The value is just httponly, without the -missing ending of its neighbours, and it
        /// differs from HTTP_ONLY_DISABLED.
        /// </summary>
        public const string HTTPONLY_MISSING_RULE_NAME       = "httponly";
        public const string SECURE_FLAG_MISSING_RULE_NAME    = "secure-flag-missing";
        public const string INSECURE_AUTH_RULE_NAME          = "insecure-auth-protocol";
        public const string PARAM_POLLUTION_RULE_NAME        = "parameter-pollution";
        public const string CSP_HEADER_MISSING_RULE_NAME     = "csp-header-missing";
        public const string CSP_HEADER_INSECURE_RULE_NAME    = "csp-header-insecure";
        /// <summary>
        /// CSRF_RULE_NAME sits in this section but is the only entry here not listed in
        /// RESPONSE_RULE_NAMES, so a membership check on that set returns false for csrf.
        /// </summary>
        public const string CSRF_RULE_NAME                   = "csrf";
        public const string XXSS_PROTECTION_HEADER_RULE_NAME = "xxssprotection-header-disabled";
        public const string X_CONTENT_TYPE_HEADER_MISSING_RULE_NAME = "xcontenttype-header-missing";
        public const string HSTS_HEADER_MISSING_RULE_NAME = "hsts-header-missing";
        public const string X_POWERED_BY_HEADER_RULE_NAME = "x-powered-by-header";
        /// <summary>
        /// Last response-header rule; a rule added to this section must also be added to
        /// RESPONSE_RULE_NAMES below for a membership check to find it.
        /// </summary>
        public const string COOKIE_FLAGS_MISSING_RULE_NAME   = "cookie-header-missing-flags";

        // MARK: Provided

        public const string CRYPTO_BAD_MAC_RULE_NAME         = "crypto-bad-mac";
        /// <summary>
        /// Neither these crypto rule names nor any constant below is in RESPONSE_RULE_NAMES.
        /// </summary>
        public const string CRYPTO_BAD_CIPHERS_RULE_NAME     = "crypto-bad-ciphers";

        // MARK: Remaining

        public const string CMD_INJECTION_RULE_NAME                  = "cmd-injection";
        /// <summary>
        /// Values here are lower case and hyphenated, except the single words ssrf and xxe.
        /// </summary>
        public const string HEADER_INJECTION_RULE_NAME               = "header-injection";
        public const string LDAP_INJECTION_RULE_NAME                 = "ldap-injection";
        public const string LOG_INJECTION_RULE_NAME                  = "log-injection";
        public const string NOSQL_INJECTION_RULE_NAME                = "nosql-injection";
        public const string PATH_TRAVERSAL_RULE_NAME                 = "path-traversal";
        public const string REFLECTED_XSS_RULE_NAME                  = "reflected-xss";
        public const string REFLECTION_INJECTION_RULE_NAME           = "reflection-injection";
        public const string SSRF_RULE_NAME                           = "ssrf";
        public const string SMTP_INJECTION_RULE_NAME                 = "smtp-injection";
        public const string SQL_INJECTION_RULE_NAME                  = "sql-injection";
        public const string STORED_XSS_RULE_NAME                     = "stored-xss";
        public const string TRUST_BOUNDARY_VIOLATION_RULE_NAME       = "trust-boundary-violation";
        public const string UNSAFE_CODE_EXECUTION_RULE_NAME          = "unsafe-code-execution";
        public const string UNTRUSTED_DESERIALIZATION_RULE_NAME      = "untrusted-deserialization";
        public const string UNVALIDATED_FORWARD_RULE_NAME            = "unvalidated-forward";
        public const string UNVALIDATED_REDIRECT_RULE_NAME           = "unvalidated-redirect";
        public const string XPATH_INJECTION_RULE_NAME                = "xpath-injection";
        public const string XXE_RULE_NAME                            = "xxe";

        /// <summary>
        /// Set apart from the list above only by a blank line; its value ends in randomness, not
        /// the random of the constant name.
        /// </summary>
        public const string CRYPTO_WEAK_RANDOM_RULE_NAME             = "crypto-weak-randomness";

        /// <summary>
        /// Rules that are potentially associated with a response header
        /// </summary>
        public readonly static HashSet<string> RESPONSE_RULE_NAMES = new HashSet<string>()
        {
            CLICKJACK_RULE_NAME,
            CACHE_CONTROL_RULE_NAME,
            AUTOCOMPLETE_MISSING_RULE_NAME,
            HTTPONLY_MISSING_RULE_NAME,
            SECURE_FLAG_MISSING_RULE_NAME,
            INSECURE_AUTH_RULE_NAME,
            PARAM_POLLUTION_RULE_NAME,
            CSP_HEADER_MISSING_RULE_NAME,
            CSP_HEADER_INSECURE_RULE_NAME,
            XXSS_PROTECTION_HEADER_RULE_NAME,
            X_CONTENT_TYPE_HEADER_MISSING_RULE_NAME,
            HSTS_HEADER_MISSING_RULE_NAME,
            X_POWERED_BY_HEADER_RULE_NAME,
            COOKIE_FLAGS_MISSING_RULE_NAME
        };

        /* RULE CONSTANTS END */
    }
}
