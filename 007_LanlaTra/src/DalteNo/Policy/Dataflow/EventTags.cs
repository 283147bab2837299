/*
 * Names the dataflow event tags as string constants and turns a comma-separated XML attribute into
 * an array of those tags. CreateTagListFromXml looks for the attribute on the given node and then
 * on each ancestor in turn. It stops at the first node that carries the attribute, splits its
 * value on commas and passes each entry through GetEventTag. GetEventTag hashes the name with
 * FnvHashUtil, jumps to the matching case and confirms with an exact string comparison. It returns
 * the shared constant for a known tag, or the input itself with a warning for anything else.
 */
using NLog;
using System;
using DalteNo.Logs;
using System.Xml;

namespace DalteNo.Policy.Dataflow
{
    public static class EventTags
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("EventTags");

        /// <summary>
        /// Tag matching is exact and case-sensitive, so XML must spell each value just as written
        /// here; for example, the two custom tags use lowercase with a hyphen, unlike the rest.
        /// </summary>
        public const string Xss = "CROSS_SITE";
        public const string LimitedChars = "LIMITED_CHARS";
        public const string HtmlEncoded = "HTML_ENCODED";
        public const string XmlEncoded = "XML_ENCODED";
        public const string Untrusted = "UNTRUSTED";
        public const string UrlEncoded = "URL_ENCODED";
        public const string JavascriptEncoded = "JAVASCRIPT_ENCODED";
        public const string CustomEncoded = "custom-encoded";
        public const string CustomValidated = "custom-validated";
        public const string LdapDnEncoded = "LDAP_DN_ENCODED";
        public const string LdapFilterEncoded = "LDAP_FILTER_ENCODED";
        public const string OutputStream = "OUTPUT_STREAM";
        public const string NoControlChars = "NO_CONTROL_CHARS";
        public const string SqlEncoded = "SQL_ENCODED";
        public const string SafeRedirect = "SAFE_REDIRECT";
        public const string NoNewLines = "NO_NEWLINES";
        public const string Sourcing = "SOURCING";
        public const string PrefixedSafeRedirect = "PREFIXED_SAFE_REDIRECT";
        public const string NoPathChars = "NO_PATH_CHARS";

        /// <summary>
        /// Returns the tags from the nearest node whose attributes include attrName, starting at
        /// node itself. A null node, or a chain where no node has the attribute, gives an empty
        /// array.
        /// </summary>
        public static string[] CreateTagListFromXml(XmlNode node, string attrName)
        {
            for (; node != null; node = node.ParentNode)
            {
                // Attributes is null for nodes such as documents or text nodes, which are then
                // skipped like nodes lacking the attribute.
                var attributes = node.Attributes;
                XmlAttribute commaSeparatedTags = null;

                if (attributes != null)
                {
                    commaSeparatedTags = attributes[attrName];
                }

                if (commaSeparatedTags == null)
                {
                    continue;
                }

                // Entries are not trimmed, so "HTML_ENCODED, URL_ENCODED" yields " URL_ENCODED",
                // which GetEventTag reports as unrecognized and returns unchanged. Empty entries
                // are dropped, so "A,,B," leaves two entries.
                var tagNames = commaSeparatedTags.Value.Split(CommaSeparator, StringSplitOptions.RemoveEmptyEntries);
                var tagList = new System.Collections.Generic.List<string>();

                for (var i = 0; i < tagNames.Length; i++)
                {
                    var etag = GetEventTag(tagNames[i]);
                    // A null or empty result is logged and left out of the list rather than added.
                    if (string.IsNullOrEmpty(etag))
                    {
                        // The message is passed as a lambda, so the node's OuterXml is only read
                        // when the logger invokes it.
                        Logger.Debug(() => "Empty tag found for rule with XML:" + node.OuterXml);
                    }
                    else
                    {
                        tagList.Add(etag);
                    }
                }
                // Returns at the first node that has the attribute, even when the list ends up
                // empty; ancestors further up are not consulted.
                return tagList.ToArray();
            }

            return Array.Empty<string>(); // nothing from XML to see here...keep walking
        }

        /// <summary>
        /// Static field initializers run before the class's members are first used, so placing this
        /// after the method does not matter.
        /// </summary>
        private static readonly char[] CommaSeparator = { ',' };

        public static string GetEventTag(string eventTagName)
        {
            // The hash only chooses a case; a different name with the same hash fails the equality
            // check in that case and falls through to the warning.
            var hashVal = FnvHashUtil.ComputeStringHash(eventTagName);
            switch (hashVal)
            {
                case 90789674: // NoNewLines
                    if (eventTagName == NoNewLines)
                    {
                        return NoNewLines;
                    }
                    break;
                case 1146193113:
                    if (eventTagName == OutputStream) // OUTPUT_STREAM
                    {
                        return OutputStream;
                    }
                    break;
                case 1462098161: // SafeRedirect
                    if (eventTagName == SafeRedirect)
                    {
                        return SafeRedirect;
                    }
                    break;
                case 1575568921: // CustomValidated
                    if (eventTagName == CustomValidated)
                    {
                        return CustomValidated;
                    }
                    break;
                case 1615757918: // LDAP_DN_ENCODED
                    if (eventTagName == LdapDnEncoded)
                    {
                        return LdapDnEncoded;
                    }
                    break;
                case 1556183637: // CustomEncoded
                    if (eventTagName == CustomEncoded)
                    {
                        return CustomEncoded;
                    }
                    break;
                case 2041672307: // JAVASCRIPT_ENCODED
                    if (eventTagName == JavascriptEncoded)
                    {
                        return JavascriptEncoded;
                    }
                    break;
                case 2035733697: // HTML_ENCODED
                    if (eventTagName == HtmlEncoded)
                    {
                        return HtmlEncoded;
                    }
                    break;
                case 2535983747: // LimitedChar
                    if (eventTagName == LimitedChars)
                    {
                        return LimitedChars;
                    }
                    break;
                case 3130933662: // LDAP_FILTER_ENCODED
                    if (eventTagName == LdapFilterEncoded)
                    {
                        return LdapFilterEncoded;
                    }
                    break;
                case 3292140055: // Cross-site
                    if (eventTagName == Xss)
                    {
                        return Xss;
                    }
                    break;
                case 2512170419: // SOURCING
                    if (eventTagName == Sourcing)
                    {
                        return Sourcing;
                    }
                    break;
                case 3866926071: // XML_ENCODED
                    if (eventTagName == XmlEncoded)
                    {
                        return XmlEncoded;
                    }
                    break;
                case 3691447663: // URL_ENCODED
                    if (eventTagName == UrlEncoded)
                    {
                        return UrlEncoded;
                    }
                    break;
                case 506660450: // NoControlChars
                    if (eventTagName == NoControlChars)
                    {
                        return NoControlChars;
                    }
                    break;
                case 4048064858: // SQL_ENCODED
                    if (eventTagName == SqlEncoded)
                    {
                        return SqlEncoded;
                    }
                    break;
                case 3628717833: // PREFIXED_SAFE_REDIRECT
                    if (eventTagName == PrefixedSafeRedirect)
                    {
                        return PrefixedSafeRedirect;
                    }
                    break;
                case 2735349354: // NO_PATH_CHARS
                    if (eventTagName == NoPathChars)
                    {
                        return NoPathChars;
                    }
                    break;
            }
            // warn on unexpected or invalid tags
            Logger.Warn("Unrecognized event tag [{0}]", eventTagName);
            // Unknown names, including case variants such as "html_encoded", pass through
            // unchanged so callers still receive them as tags.
            return eventTagName;
        }
    }
}
