/*
 * Holds the per-rule assess switches that Newtonsoft.Json reads from one JSON object, one
 * AssessRule per hyphenated key, so a rule's setting is reached as settings.SomeRule.Enable. Each
 * property is a reference that stays null when its key is absent from the payload. A reader must
 * therefore check the property for null before reading Enable, and then check Enable itself, which
 * is nullable too. Properties follow the string order of their JSON keys, so a new key belongs at
 * the place where its key string sorts.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;

namespace Telrario.TeamServer.Clients.TeamServer.Models
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	public class ApplicationSettingsAssess
	{
		/// <summary>
		/// The JsonProperty attribute fixes the wire key, and the C# property name plays no part in
		/// matching it. Renaming a property leaves the payload unchanged, while editing the
		/// attribute string changes which key is read and written.
		/// </summary>
		[JsonProperty("authorization-missing-deny")]
		public AssessRule AuthorizationMissingDeny { get; set; }

		[JsonProperty("authorization-rules-misordered")]
		public AssessRule AuthorizationRulesMisordered { get; set; }

		[JsonProperty("autocomplete-missing")]
		public AssessRule AutocompleteMissing { get; set; }

		/// <summary>
		/// cache-control-disabled and cache-controls-missing are distinct keys; the plural in the
		/// second must appear exactly so in the attribute string, or that key is no longer bound.
		/// </summary>
		[JsonProperty("cache-control-disabled")]
		public AssessRule CacheControlDisabled { get; set; }

		[JsonProperty("cache-controls-missing")]
		public AssessRule CacheControlsMissing { get; set; }

		[JsonProperty("clickjacking-control-missing")]
		public AssessRule ClickjackingControlMissing { get; set; }

		/// <summary>
		/// cmd-injection is also a key in ApplicationSettingsProtectRules, but there it binds to a
		/// ProtectRuleConfiguration with a Mode string rather than an Enable flag.
		/// </summary>
		[JsonProperty("cmd-injection")]
		public AssessRule CmdInjection { get; set; }

		[JsonProperty("compilation-debug")]
		public AssessRule CompilationDebug { get; set; }

		[JsonProperty("cookie-flags-missing")]
		public AssessRule CookieFlagsMissing { get; set; }

		[JsonProperty("crypto-bad-ciphers")]
		public AssessRule CryptoBadCiphers { get; set; }

		[JsonProperty("crypto-bad-mac")]
		public AssessRule CryptoBadMac { get; set; }

		[JsonProperty("crypto-weak-randomness")]
		public AssessRule CryptoWeakRandomness { get; set; }

		[JsonProperty("csp-header-insecure")]
		public AssessRule CspHeaderInsecure { get; set; }

		[JsonProperty("csp-header-missing")]
		public AssessRule CspHeaderMissing { get; set; }

		[JsonProperty("csrf")]
		public AssessRule Csrf { get; set; }

		[JsonProperty("custom-errors-off")]
		public AssessRule CustomErrorsOff { get; set; }

		[JsonProperty("escape-templates-off")]
		public AssessRule EscapeTemplatesOff { get; set; }

		[JsonProperty("event-validation-disabled")]
		public AssessRule EventValidationDisabled { get; set; }

		[JsonProperty("expression-language-injection")]
		public AssessRule ExpressionLanguageInjection { get; set; }

		[JsonProperty("forms-auth-protection")]
		public AssessRule FormsAuthProtection { get; set; }

		[JsonProperty("forms-auth-redirect")]
		public AssessRule FormsAuthRedirect { get; set; }

		[JsonProperty("forms-auth-ssl")]
		public AssessRule FormsAuthSsl { get; set; }

		[JsonProperty("hardcoded-key")]
		public AssessRule HardcodedKey { get; set; }

		[JsonProperty("hardcoded-password")]
		public AssessRule HardcodedPassword { get; set; }

		[JsonProperty("header-checking-disabled")]
		public AssessRule HeaderCheckingDisabled { get; set; }

		[JsonProperty("header-injection")]
		public AssessRule HeaderInjection { get; set; }

		[JsonProperty("hql-injection")]
		public AssessRule HqlInjection { get; set; }

		[JsonProperty("hsts-header-missing")]
		public AssessRule HstsHeaderMissing { get; set; }

		/// <summary>
		/// http-only-disabled, httponly and rails-http-only-disabled are three separate keys, each
		/// bound to its own property; a payload that sets one of them leaves the other two
		/// untouched.
		/// </summary>
		[JsonProperty("http-only-disabled")]
		public AssessRule HttpOnlyDisabled { get; set; }

		/// <summary>
		/// Httponly keeps its key's single-word form, so a search for HttpOnly turns up
		/// HttpOnlyDisabled and RailsHttpOnlyDisabled but not this property.
		/// </summary>
		[JsonProperty("httponly")]
		public AssessRule Httponly { get; set; }

		[JsonProperty("insecure-auth-protocol")]
		public AssessRule InsecureAuthProtocol { get; set; }

		[JsonProperty("insecure-jsp-access")]
		public AssessRule InsecureJspAccess { get; set; }

		[JsonProperty("insecure-socket-factory")]
		public AssessRule InsecureSocketFactory { get; set; }

		[JsonProperty("ldap-injection")]
		public AssessRule LdapInjection { get; set; }

		[JsonProperty("log-injection")]
		public AssessRule LogInjection { get; set; }

		[JsonProperty("max-request-length")]
		public AssessRule MaxRequestLength { get; set; }

		[JsonProperty("nosql-injection")]
		public AssessRule NosqlInjection { get; set; }

		[JsonProperty("overly-permissive-cross-domain-policy")]
		public AssessRule OverlyPermissiveCrossDomainPolicy { get; set; }

		[JsonProperty("parameter-pollution")]
		public AssessRule ParameterPollution { get; set; }

		[JsonProperty("path-traversal")]
		public AssessRule PathTraversal { get; set; }

		[JsonProperty("plaintext-conn-strings")]
		public AssessRule PlaintextConnStrings { get; set; }

		[JsonProperty("rails-http-only-disabled")]
		public AssessRule RailsHttpOnlyDisabled { get; set; }

		[JsonProperty("redos")]
		public AssessRule Redos { get; set; }

		[JsonProperty("reflected-xss")]
		public AssessRule ReflectedXss { get; set; }

		[JsonProperty("reflection-injection")]
		public AssessRule ReflectionInjection { get; set; }

		/// <summary>
		/// request-validation-control-disabled and request-validation-disabled differ by one word
		/// and bind to different properties; a value given for one is not seen through the other.
		/// </summary>
		[JsonProperty("request-validation-control-disabled")]
		public AssessRule RequestValidationControlDisabled { get; set; }

		[JsonProperty("request-validation-disabled")]
		public AssessRule RequestValidationDisabled { get; set; }

		[JsonProperty("role-manager-protection")]
		public AssessRule RoleManagerProtection { get; set; }

		[JsonProperty("role-manager-ssl")]
		public AssessRule RoleManagerSsl { get; set; }

		[JsonProperty("secure-flag-missing")]
		public AssessRule SecureFlagMissing { get; set; }

		[JsonProperty("session-regenerate")]
		public AssessRule SessionRegenerate { get; set; }

		[JsonProperty("session-rewriting")]
		public AssessRule SessionRewriting { get; set; }

		[JsonProperty("session-timeout")]
		public AssessRule SessionTimeout { get; set; }

		[JsonProperty("smtp-injection")]
		public AssessRule SmtpInjection { get; set; }

		[JsonProperty("spring-unchecked-autobinding")]
		public AssessRule SpringUncheckedAutobinding { get; set; }

		[JsonProperty("sql-injection")]
		public AssessRule SqlInjection { get; set; }

		[JsonProperty("ssrf")]
		public AssessRule Ssrf { get; set; }

		[JsonProperty("stored-xss")]
		public AssessRule StoredXss { get; set; }

		/// <summary>
		/// trace-enabled-aspx is its own key, not a sub-setting of trace-enabled; each AssessRule
		/// is read on its own.
		/// </summary>
		[JsonProperty("trace-enabled")]
		public AssessRule TraceEnabled { get; set; }

		[JsonProperty("trace-enabled-aspx")]
		public AssessRule TraceEnabledAspx { get; set; }

		[JsonProperty("trust-boundary-violation")]
		public AssessRule TrustBoundaryViolation { get; set; }

		[JsonProperty("unsafe-code-execution")]
		public AssessRule UnsafeCodeExecution { get; set; }

		[JsonProperty("unsafe-readline")]
		public AssessRule UnsafeReadline { get; set; }

		[JsonProperty("unsafe-xml-decode")]
		public AssessRule UnsafeXmlDecode { get; set; }

		[JsonProperty("untrusted-deserialization")]
		public AssessRule UntrustedDeserialization { get; set; }

		[JsonProperty("unvalidated-forward")]
		public AssessRule UnvalidatedForward { get; set; }

		[JsonProperty("unvalidated-redirect")]
		public AssessRule UnvalidatedRedirect { get; set; }

		[JsonProperty("verb-tampering")]
		public AssessRule VerbTampering { get; set; }

		[JsonProperty("version-header-enabled")]
		public AssessRule VersionHeaderEnabled { get; set; }

		[JsonProperty("viewstate-encryption-disabled")]
		public AssessRule ViewstateEncryptionDisabled { get; set; }

		[JsonProperty("viewstate-mac-disabled")]
		public AssessRule ViewstateMacDisabled { get; set; }

		[JsonProperty("wcf-detect-replays")]
		public AssessRule WcfDetectReplays { get; set; }

		[JsonProperty("wcf-exception-details")]
		public AssessRule WcfExceptionDetails { get; set; }

		[JsonProperty("wcf-metadata-enabled")]
		public AssessRule WcfMetadataEnabled { get; set; }

		[JsonProperty("weak-membership-config")]
		public AssessRule WeakMembershipConfig { get; set; }

		[JsonProperty("x-powered-by-header")]
		public AssessRule XPoweredByHeader { get; set; }

		/// <summary>
		/// XcontenttypeHeaderMissing and XxssprotectionHeaderDisabled keep the run-together words
		/// of their keys, while XPoweredByHeader splits at the hyphens of its key.
		/// </summary>
		[JsonProperty("xcontenttype-header-missing")]
		public AssessRule XcontenttypeHeaderMissing { get; set; }

		[JsonProperty("xpath-injection")]
		public AssessRule XpathInjection { get; set; }

		[JsonProperty("xxe")]
		public AssessRule Xxe { get; set; }

		/// <summary>
		/// This is the last key in string order; a new key that sorts after
		/// xxssprotection-header-disabled goes below it.
		/// </summary>
		[JsonProperty("xxssprotection-header-disabled")]
		public AssessRule XxssprotectionHeaderDisabled { get; set; }
	}
}
