using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using NLog;

namespace LanlaTra.Product.Protect.StructuredDataParsing
{
    /// <summary>
    /// Parser for XML content.
    /// </summary>
    public class XmlDataParser
    {
        /// <summary>
        /// Messages are built in lambdas, so the strings are only formatted when that log level is
        /// enabled.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("XmlDataParser");

        /// <summary>
        /// Attempts to get the structured input data of type XML out of the passed in
        /// <see cref="originalData" />
        /// </summary>
        /// <param name="originalData">The string that possibly has XML.</param>
        /// <param name="xmlData">The structured input out of the passed in data.</param>
        public static bool TryParseXmlInputs(string originalData, out ICollection<StructuredDataInputPart> xmlData)
        {
            // Fast check, probably not XML.
            if (!LooksLikeXml(originalData))
            {
                xmlData = null;
                return false;
            }

            // Not a script but maybe structured data.
            if (TryParseXmlTextParts(originalData, out var parsedItems))
            {
                // A lone <script> element is a script, not structured data.
                if (parsedItems.Count != 1 || parsedItems.FirstOrDefault(st => st.Name.Equals("script", System.StringComparison.OrdinalIgnoreCase)) == null)
                {
                    xmlData = parsedItems;
                    return true;
                }
            }

            xmlData = null;
            return false;
        }

        /// <summary>
        /// Nulls compare equal only to each other. GetHashCode returns 0 for a null Value, but
        /// Equals would dereference it.
        /// </summary>
        private class StructuredDataInputPartsByValueEqualityComparer : IEqualityComparer<StructuredDataInputPart>
        {
            public bool Equals(StructuredDataInputPart x, StructuredDataInputPart y)
            {
                if (x == null && y == null)
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }
                return x.Value.Equals(y.Value, System.StringComparison.Ordinal);
            }

            public int GetHashCode(StructuredDataInputPart obj)
            {
                return obj.Value?.GetHashCode() ?? 0;
            }
        }

        /// <summary>
        /// Cheap pre-check run before any XML reader is created. Null, empty or shorter than ten
        /// characters is rejected. The first non-whitespace character must be '&lt;' and the last
        /// must be '&gt;'.
        /// </summary>
        private static bool LooksLikeXml(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            // XML must be at least this long to be a real XML.
            int minimumLength = 10;
            if (data.Length < minimumLength)
            {
                return false;
            }

            // Read past leading whitespace.
            int startIdx = 0;
            for (int i = 0; i < data.Length; ++i)
            {
                if (!char.IsWhiteSpace(data[i]))
                {
                    if (data[i] != '<')
                    {
                        return false;
                    }
                    startIdx = i;
                    break;
                }
            }

            // Read past trailing whitespace.
            for (int i = data.Length - 1; i > startIdx + 8; --i)
            {
                if (!char.IsWhiteSpace(data[i]))
                {
                    if (data[i] != '>')
                    {
                        return false;
                    }
                    return true;
                }
            }

            // Reached when everything after the opening '<' in the scanned range is whitespace.
            return false;
        }

        /// <summary>
        /// Returns false and null on any XmlException. Otherwise it returns each non-namespace
        /// attribute value and each text node, tagged with the name of the most recent element.
        /// Entries repeating an earlier value are dropped.
        /// </summary>
        private static bool TryParseXmlTextParts(string data, out ICollection<StructuredDataInputPart> parsedItems)
        {
            // A DTD makes the reader throw instead of expanding entities. A null resolver means no
            // external resource is ever fetched. Auto conformance also accepts fragments with
            // several root elements.
            XmlReaderSettings readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                ValidationType = ValidationType.None,
                ConformanceLevel = ConformanceLevel.Auto,
            };

            using (XmlReader reader = XmlReader.Create(new StringReader(data), readerSettings))
            {
                // Use a hashset to prevent duplicates of attributes, which we add during parsing of elements.
                HashSet<StructuredDataInputPart> nodes = new HashSet<StructuredDataInputPart>(new StructuredDataInputPartsByValueEqualityComparer());

                try
                {
                    // Xml opening element <xml> is not content.
                    reader.MoveToContent();
                }
                catch (XmlException xmlException)
                {
                    // The exception message text is matched to decide the log level, so this
                    // depends on the wording the framework uses.
                    if (xmlException.Message.Contains("DTD is prohibited"))
                    {
                        Logger.Trace(() => $"Not processing because DTD was detected");
                    }
                    else
                    {
                        Logger.Debug(() => $"Error in processing XML: {xmlException}");
                    }
                    parsedItems = null;
                    return false;
                }

                parsedItems = new List<StructuredDataInputPart>();

                try
                {
                    var nodeName = "";

                    // A do/while is used because MoveToContent has already placed the reader on
                    // the first content node. Reading first would skip it.
                    do
                    {
                        var nodeType = reader.NodeType;
                        switch (nodeType)
                        {
                            // For an element tag, get the attributes.
                            case XmlNodeType.Element:
                                nodeName = reader.Name;

                                // If no attributes, goto next node.
                                if (!reader.HasAttributes)
                                {
                                    // "continue" in a do/while jumps to the Read() condition, so
                                    // this advances to the next node instead of looping forever.
                                    continue;
                                }

                                // Get attributes.
                                while (reader.MoveToNextAttribute())
                                {
                                    // Don't process namespaces.
                                    if (!reader.Name.StartsWith("xmlns", System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        string value = reader.Value;
                                        nodes.Add(new StructuredDataInputPart(nodeName, value, UserInputType.XML_VALUE)); // These are technically "values."
                                    }
                                }

                                // Back to element.
                                reader.MoveToElement();

                                break;

                            // For text within a node, add it's text.
                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                // Value leaves the reader in place, so the following Read() moves
                                // to the node that comes right after the text.
                                var nodeText = reader.Value;
                                nodes.Add(new StructuredDataInputPart(nodeName, nodeText, UserInputType.XML_VALUE));
                                break;

                            default:
                                break;
                        }
                    }
                    while (reader.Read());
                }
                catch (XmlException xmlException)
                {
                    Logger.Debug(() => $"Error in processing XML: {xmlException}");
                    parsedItems = null;
                    return false;
                }

                // The HashSet is returned in place of the list created earlier.
                parsedItems = nodes;
                return true; // parsing success.
            }
        }
    }
}
