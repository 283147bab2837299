/*
 * Holds the tag names that rules attach to data and normalizes tag text read from policy XML.
 * CreateTagListFromXml splits a comma-separated attribute and passes each entry through
 * GetEventTag, keeping the non-empty results in order. GetEventTag returns the matching constant
 * for the names it lists and otherwise logs a warning and returns the input unchanged, so unknown
 * tags still pass through. UNTRUSTED and the two POTENTIAL_ names have no case in that switch, so
 * they take the warning path but are returned as given.
 */
using System;
using System.Linq;
using System.Xml;
using DalteNo.Utilities;
using System.Collections.Generic;

namespace DalteNo.Policy
{
    public static class EventTags
    {
        public const string XSS = "CROSS_SITE";
        public const string LIMITED_CHARS = "LIMITED_CHARS";
        public const string HTML_ENCODED = "HTML_ENCODED";
        public const string XML_ENCODED = "XML_ENCODED";
        public const string UNTRUSTED = "UNTRUSTED";
        public const string URL_ENCODED = "URL_ENCODED";
        public const string JAVASCRIPT_ENCODED = "JAVASCRIPT_ENCODED";
        public const string CUSTOM_ENCODED = "CUSTOM_ENCODED";
        public const string LDAP_DN_ENCODED = "LDAP_DN_ENCODED";
        public const string LDAP_FILTER_ENCODED = "LDAP_FILTER_ENCODED";
        public const string OUTPUT_STREAM = "OUTPUT_STREAM";
        public const string NO_CONTROL_CHARS = "NO_CONTROL_CHARS";
        public const string SQL_ENCODED = "SQL_ENCODED";
        public const string SAFE_REDIRECT = "SAFE_REDIRECT";
        public const string NO_NEWLINES = "NO_NEWLINES";
        public const string SOURCING = "SOURCING";
        public const string POTENTIAL_VALIDATED = "POTENTIAL_VALIDATED";
        public const string POTENTIAL_SANITIZED = "POTENTIAL_SANITIZED";

        /// <summary>
        /// A missing attribute gives an empty array. Empty entries are removed but others are not
        /// trimmed, so "HTML_ENCODED, SQL_ENCODED" keeps " SQL_ENCODED" with its leading space,
        /// logged as unrecognized yet still returned.
        /// </summary>
        public static string[] CreateTagListFromXml(XmlNode node, string attrName)
        {
            var tagNames = node.Attributes[attrName];
            if (tagNames == null)
            {
                return StringUtility.GetEmptyStringArray();
            }

            string[] tags = tagNames.Value.Split(commaSeparator, StringSplitOptions.RemoveEmptyEntries);
            var eventTags = new List<string>();
            foreach (var tag in tags)
            {
                string eventTag = GetEventTag(tag);
                if (string.IsNullOrEmpty(eventTag))
                {
                    Logging.LogDebug("Emtpy tag found for rule with XML:{0}", node.OuterXml);
                    continue;
                }
                eventTags.Add(eventTag);
            }

            return eventTags.ToArray();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so "cross_site" is returned as is after a warning.
        /// A null name skips the switch, is logged, and comes back null.
        /// </summary>
        public static string GetEventTag(string eventTagName)
        {
            if (eventTagName != null)
            {
                switch (eventTagName)
                {
                    case XSS:
                        return XSS;
                    case LIMITED_CHARS:
                        return LIMITED_CHARS;
                    case HTML_ENCODED:
                        return HTML_ENCODED;
                    case XML_ENCODED:
                        return XML_ENCODED;
                    case URL_ENCODED:
                        return URL_ENCODED;
                    case JAVASCRIPT_ENCODED:
                        return JAVASCRIPT_ENCODED;
                    case CUSTOM_ENCODED:
                        return CUSTOM_ENCODED;
                    case LDAP_DN_ENCODED:
                        return LDAP_DN_ENCODED;
                    case LDAP_FILTER_ENCODED:
                        return LDAP_FILTER_ENCODED;
                    case OUTPUT_STREAM:
                        return OUTPUT_STREAM;
                    case NO_CONTROL_CHARS:
                        return NO_CONTROL_CHARS;
                    case SQL_ENCODED:
                        return SQL_ENCODED;
                    case SAFE_REDIRECT:
                        return SAFE_REDIRECT;
                    case NO_NEWLINES:
                        return NO_NEWLINES;
                    case SOURCING:
                        return SOURCING;
                }
            }
            //This is normal for EventTags like IsAdmin
            Logging.LogWarning("Unrecognized event tag [{0}]", eventTagName);
            return eventTagName;
        }

        /// <summary>
        /// Used by CreateTagListFromXml to split the tags attribute.
        /// </summary>
        private static readonly char[] commaSeparator = new char[] { ',' };
    }

}
