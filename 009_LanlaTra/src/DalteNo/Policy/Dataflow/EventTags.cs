using System;
using System.Collections.Generic;
using System.Xml;
using DalteNo.Utilities;
using Telrario.Core;
using DalteNo.Logs;

namespace DalteNo.Policy.Dataflow
{
    /// <summary>
    /// Set of tags that can be checked in the configuration
    /// </summary>
    /// <remarks> These constants are comprised of a list of the various event tags. They're 
    /// organized by attack vector, such as LDAP, WebTags, etc.
    /// </remarks>
    public static class EventTags
    {
        /// <summary>
        /// The tags controlling Cross Site Scripting
        /// </summary>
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

        /// <summary>
        /// Controlling Crlf
        /// </summary>
        public const string NO_CONTROL_CHARS = "NO_CONTROL_CHARS";

        public const string SQL_ENCODED = "SQL_ENCODED";

        public const string SAFE_REDIRECT = "SAFE_REDIRECT";

        public const string NO_NEWLINES = "NO_NEWLINES";

        public const string SOURCING = "SOURCING";

        /// <summary>
        /// POTENTIAL_VALIDATED, POTENTIAL_SANITIZED and UNTRUSTED are absent from GetEventTag's
        /// switch, so parsing them logs "Unrecognized event tag" even though the value still passes
        /// through unchanged.
        /// </summary>
        public const string POTENTIAL_VALIDATED = "POTENTIAL_VALIDATED";

        public const string POTENTIAL_SANITIZED = "POTENTIAL_SANITIZED";
        
        /// <summary>
        /// Creates the tag list from XML.
        /// </summary>
        /// <param name="node">The XML node which contains the tag attribute.</param>
        /// <param name="attrName">Name of the tag attribute.</param>
        public static string[] CreateTagListFromXml(XmlNode node, string attrName)
        {
            XmlAttribute attr = node.Attributes[attrName];
            if (attr == null)
            {
                return StringUtility.GetEmptyStringArray();
            }

            // Empty entries such as those from "A,,B" are dropped, but whitespace is not trimmed,
            // so " A" stays separate from "A" and is logged as unrecognized.
            string[] tags = attr.Value.Split(new [] {','}, StringSplitOptions.RemoveEmptyEntries);
            List<string> tList = new List<string>();

            foreach (string t in tags)
            {
                var tag = GetEventTag(t);
                // Only a null or empty result is skipped. Unknown names come back unchanged and
                // are kept, so this list can hold tags that are not among the constants.
                if (string.IsNullOrEmpty(tag))
                {
                    Logging.LogDebug(() => "Empty tag found for rule with XML:" + node.OuterXml);
                    continue;
                }

                tList.Add(tag);
            }

            return tList.ToArray();
        }

        /// <summary>
        /// Gets a tag from the provided name.
        /// </summary>
        /// <param name="eventTagName">The name of the tag.</param>
        /// <returns>The constant for the corresponding tag name; otherwise the provided name.</returns>
        public static string GetEventTag(string eventTagName)
        {
            // Null falls through to the warning and returns null, which callers treat as an empty
            // tag.
            if (eventTagName != null)
            {
                // Matching is exact and case-sensitive; "xml_encoded" is not recognized.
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

            // Unknown names are returned as given, not rejected, so callers must not assume the
            // result is one of the constants.
            Logging.LogWarning("Unrecognized event tag [{0}]", eventTagName);
            return eventTagName;
        }
    }
}
