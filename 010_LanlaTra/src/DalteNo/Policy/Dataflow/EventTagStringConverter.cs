using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Xml;

namespace DalteNo.Policy.Dataflow
{
    /// <summary>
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
        }

        public static string GetEventTag(EventTag tag)
        {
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
        }

        /// <summary>
        /// Reads the comma-separated tag names of the first node, from this node up through its
        /// ancestors, that has the attribute. Unknown names are dropped; no attribute anywhere
        /// gives an empty array.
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
        }
    }
}
