using System;
using System.Collections.Generic;
<<<<<<< HEAD
using System.Reflection;
using System.Text;
<<<<<<< HEAD
using System.Xml;
=======
>>>>>>> protect
=======
using System.Xml;
using NLog;
>>>>>>> assess

namespace DalteNo.Policy.Dataflow
{
    /// <summary>
<<<<<<< HEAD
    /// Converts between <see cref="EventTag"/> values and their names in the policy and in
    /// reports. A tag named like a constant of <see cref="EventTags"/> has that constant's value
    /// (Xss is CROSS_SITE); a rule-specific tag is its base name and the rule in lower case
    /// joined by hyphens (CustomValidated_CmdInjection is custom-validated-cmd-injection); any
    /// other tag is its name in upper case words joined by underscores.
    /// </summary>
    public static class EventTagStringConverter
    {
        private static readonly Dictionary<EventTag, string> Names = new Dictionary<EventTag, string>();
        private static readonly Dictionary<string, EventTag> Tags = new Dictionary<string, EventTag>(StringComparer.OrdinalIgnoreCase);

        static EventTagStringConverter()
        {
            var constants = new Dictionary<string, string>();
            foreach (var field in typeof(EventTags).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.IsLiteral && field.FieldType == typeof(string))
                {
                    constants[field.Name] = (string)field.GetRawConstantValue();
                }
            }

            foreach (EventTag tag in Enum.GetValues(typeof(EventTag)))
            {
                var enumName = tag.ToString();
                var separator = enumName.IndexOf('_');
                string name;
                if (separator > 0 && constants.TryGetValue(enumName.Substring(0, separator), out var baseName))
                {
                    name = baseName + "-" + JoinWords(enumName.Substring(separator + 1), '-').ToLowerInvariant();
                }
                else if (!constants.TryGetValue(enumName, out name))
                {
                    name = JoinWords(enumName, '_').ToUpperInvariant();
                }

                Names[tag] = name;
                Tags[name] = tag;
            }
=======
    /// Maps the tag names that policy XML and serialized events use to <see cref="EventTag"/> and back.
    /// The base tags use the names of <see cref="EventTags"/>; the per-rule custom tags are
    /// "custom-encoded-&lt;rule id&gt;" and "custom-validated-&lt;rule id&gt;".
    /// </summary>
    public static class EventTagStringConverter
    {
        private static readonly ILogger Logger = LogManager.GetLogger("EventTagStringConverter");

        private const string CustomEncodedPrefix = "custom-encoded-";
        private const string CustomValidatedPrefix = "custom-validated-";

        private static readonly char[] CommaSeparator = { ',' };

        private static readonly Dictionary<string, EventTag> TagsByName = new Dictionary<string, EventTag>(StringComparer.Ordinal);
        private static readonly Dictionary<EventTag, string> NamesByTag = new Dictionary<EventTag, string>();
        private static readonly Dictionary<string, EventTag> SanitizerTagsByRule = new Dictionary<string, EventTag>(StringComparer.Ordinal);
        private static readonly Dictionary<string, EventTag> ValidatorTagsByRule = new Dictionary<string, EventTag>(StringComparer.Ordinal);

        static EventTagStringConverter()
        {
            Add(EventTag.Xss, "CROSS_SITE");
            Add(EventTag.LimitedChars, "LIMITED_CHARS");
            Add(EventTag.HtmlEncoded, "HTML_ENCODED");
            Add(EventTag.XmlEncoded, "XML_ENCODED");
            Add(EventTag.Untrusted, "UNTRUSTED");
            Add(EventTag.UrlEncoded, "URL_ENCODED");
            Add(EventTag.JavascriptEncoded, "JAVASCRIPT_ENCODED");
            Add(EventTag.CustomEncoded, "custom-encoded");
            Add(EventTag.CustomValidated, "custom-validated");
            Add(EventTag.LdapDnEncoded, "LDAP_DN_ENCODED");
            Add(EventTag.LdapFilterEncoded, "LDAP_FILTER_ENCODED");
            Add(EventTag.LdapEncoded, "LDAP_ENCODED");
            Add(EventTag.OutputStream, "OUTPUT_STREAM");
            Add(EventTag.NoControlChars, "NO_CONTROL_CHARS");
            Add(EventTag.SqlEncoded, "SQL_ENCODED");
            Add(EventTag.SafeRedirect, "SAFE_REDIRECT");
            Add(EventTag.NoNewLines, "NO_NEWLINES");
            Add(EventTag.Sourcing, "SOURCING");
            Add(EventTag.PrefixedSafeRedirect, "PREFIXED_SAFE_REDIRECT");
            Add(EventTag.NoPathChars, "NO_PATH_CHARS");

            AddRule("cmd-injection", EventTag.CustomEncoded_CmdInjection, EventTag.CustomValidated_CmdInjection);
            AddRule("header-injection", EventTag.CustomEncoded_HeaderInjection, EventTag.CustomValidated_HeaderInjection);
            AddRule("ldap-injection", EventTag.CustomEncoded_LdapInjection, EventTag.CustomValidated_LdapInjection);
            AddRule("log-injection", EventTag.CustomEncoded_LogInjection, EventTag.CustomValidated_LogInjection);
            AddRule("nosql-injection", EventTag.CustomEncoded_NosqlInjection, EventTag.CustomValidated_NosqlInjection);
            AddRule("path-traversal", EventTag.CustomEncoded_PathTraversal, EventTag.CustomValidated_PathTraversal);
            AddRule("reflected-xss", EventTag.CustomEncoded_ReflectedXss, EventTag.CustomValidated_ReflectedXss);
            AddRule("reflection-injection", EventTag.CustomEncoded_ReflectionInjection, EventTag.CustomValidated_ReflectionInjection);
            AddRule("ssrf", EventTag.CustomEncoded_Ssrf, EventTag.CustomValidated_Ssrf);
            AddRule("smtp-injection", EventTag.CustomEncoded_SmtpInjection, EventTag.CustomValidated_SmtpInjection);
            AddRule("sql-injection", EventTag.CustomEncoded_SqlInjection, EventTag.CustomValidated_SqlInjection);
            AddRule("stored-xss", EventTag.CustomEncoded_StoredXss, EventTag.CustomValidated_StoredXss);
            AddRule("trust-boundary-violation", EventTag.CustomEncoded_TrustBoundaryViolation, EventTag.CustomValidated_TrustBoundaryViolation);
            AddRule("unsafe-code-execution", EventTag.CustomEncoded_UnsafeCodeExecution, EventTag.CustomValidated_UnsafeCodeExecution);
            AddRule("untrusted-deserialization", EventTag.CustomEncoded_UntrustedDeserialization, EventTag.CustomValidated_UntrustedDeserialization);
            AddRule("unvalidated-forward", EventTag.CustomEncoded_UnvalidatedForward, EventTag.CustomValidated_UnvalidatedForward);
            AddRule("unvalidated-redirect", EventTag.CustomEncoded_UnvalidatedRedirect, EventTag.CustomValidated_UnvalidatedRedirect);
            AddRule("xpath-injection", EventTag.CustomEncoded_XpathInjection, EventTag.CustomValidated_XpathInjection);
            AddRule("xxe", EventTag.CustomEncoded_Xxe, EventTag.CustomValidated_Xxe);
        }

        private static void Add(EventTag tag, string name)
        {
            TagsByName[name] = tag;
            NamesByTag[tag] = name;
        }

        private static void AddRule(string ruleId, EventTag encoded, EventTag validated)
        {
            Add(encoded, CustomEncodedPrefix + ruleId);
            Add(validated, CustomValidatedPrefix + ruleId);
            SanitizerTagsByRule[ruleId] = encoded;
            ValidatorTagsByRule[ruleId] = validated;
        }

        /// <summary>
        /// Returns <see cref="EventTag.Unknown"/> for a null or unrecognized name.
        /// </summary>
        public static EventTag GetEventTagFromString(string tagName)
        {
            if (tagName != null && TagsByName.TryGetValue(tagName, out var tag))
            {
                return tag;
            }
            return EventTag.Unknown;
>>>>>>> assess
        }

        public static string GetEventTag(EventTag tag)
        {
<<<<<<< HEAD
            return Names.TryGetValue(tag, out var name) ? name : tag.ToString();
        }

        public static EventTag GetEventTagFromString(string name)
        {
            if (name != null && Tags.TryGetValue(name.Trim(), out var tag))
            {
                return tag;
            }

            throw new ArgumentException($"Unknown event tag '{name}'", nameof(name));
        }

        /// <summary>
        /// The custom-encoded tag of a rule id (custom-encoded-&lt;rule id&gt;), or
        /// <see cref="EventTag.Unknown"/> when there is none.
        /// </summary>
        public static EventTag GetSanitizerTagForRule(string ruleId)
        {
            return ruleId != null && Tags.TryGetValue(EventTags.CustomEncoded + "-" + ruleId, out var tag) ? tag : EventTag.Unknown;
        }

        /// <summary>
        /// The custom-validated tag of a rule id (custom-validated-&lt;rule id&gt;), or
        /// <see cref="EventTag.Unknown"/> when there is none.
        /// </summary>
        public static EventTag GetValidatorTagForRule(string ruleId)
        {
            return ruleId != null && Tags.TryGetValue(EventTags.CustomValidated + "-" + ruleId, out var tag) ? tag : EventTag.Unknown;
=======
            return NamesByTag.TryGetValue(tag, out var name) ? name : tag.ToString();
        }

        /// <summary>
        /// The custom-encoded tag of a rule id, or <see cref="EventTag.Unknown"/> when the rule has none.
        /// </summary>
        public static EventTag GetSanitizerTagForRule(string ruleId)
        {
            return ruleId != null && SanitizerTagsByRule.TryGetValue(ruleId, out var tag) ? tag : EventTag.Unknown;
        }

        /// <summary>
        /// The custom-validated tag of a rule id, or <see cref="EventTag.Unknown"/> when the rule has none.
        /// </summary>
        public static EventTag GetValidatorTagForRule(string ruleId)
        {
            return ruleId != null && ValidatorTagsByRule.TryGetValue(ruleId, out var tag) ? tag : EventTag.Unknown;
>>>>>>> assess
        }

        /// <summary>
        /// Reads the comma-separated tag names of the first node, from this node up through its
<<<<<<< HEAD
        /// ancestors, that has the attribute. Unknown names are dropped; no attribute anywhere
        /// gives an empty array.
=======
        /// ancestors, that has the attribute. Unrecognized names are logged and dropped; no
        /// attribute anywhere gives an empty array.
>>>>>>> assess
        /// </summary>
        public static EventTag[] CreateTagListFromXml(XmlNode node, string attrName = "tags")
        {
            for (; node != null; node = node.ParentNode)
            {
                var attribute = node.Attributes?[attrName];
                if (attribute == null)
                {
                    continue;
                }

<<<<<<< HEAD
                var result = new List<EventTag>();
                foreach (var name in attribute.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (Tags.TryGetValue(name.Trim(), out var tag) && tag != EventTag.Unknown)
                    {
                        result.Add(tag);
                    }
                }

                return result.ToArray();
            }

            return Array.Empty<EventTag>();
        }

        private static string JoinWords(string name, char separator)
        {
            var builder = new StringBuilder(name.Length + 8);
            for (var i = 0; i < name.Length; i++)
            {
                if (char.IsUpper(name[i]) && i > 0)
                {
                    builder.Append(separator);
                }

                builder.Append(name[i]);
            }

            return builder.ToString();
=======
                var tags = new List<EventTag>();
                foreach (var name in attribute.Value.Split(CommaSeparator, StringSplitOptions.RemoveEmptyEntries))
                {
                    var tag = GetEventTagFromString(name.Trim());
                    if (tag == EventTag.Unknown)
                    {
                        Logger.Debug("Unknown tag '{0}' in policy XML: {1}", name, node.OuterXml);
                        continue;
                    }
                    tags.Add(tag);
                }
                return tags.ToArray();
            }

            return Array.Empty<EventTag>();
>>>>>>> assess
        }
    }
}
