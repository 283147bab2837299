using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using System;
using System.Linq;
using AhoCorasick = LanlaTra.Utilities.AhoCorasick;
using System.Xml;
using System.IO;

namespace LanlaTra.Protect.StructuredDataParsing;

public class XmlDataParser
{
    /// <summary>
    /// Will analyze a string of input to decipher whether it is XML that contains user input inside of it. If
    /// it does it will break it into different snippets to give the inputs more granular analysis
    /// </summary>
    public static bool TryParseXmlInputs(string originalData, out ICollection<StructuredDataInputPart> xmlData)
    {
        // Check if it "Looks" like xml.
        if (LooksLikeXml(originalData) && TryParseXmlTextParts(originalData, out var parsedData))
        {
            // A document that yields exactly one part, named script, is not reported as XML and
            // makes the method return false.
            if (parsedData.Count == 1 && parsedData.FirstOrDefault(st => st.Name.Equals("script", StringComparison.OrdinalIgnoreCase)) != null)
            {
                // Possible Remote Code Injection here.
            }
            else
            {
                xmlData = parsedData;
                return true;
            }
        }
        xmlData = null;
        return false;
    }
    /// <summary>
    /// Takes the string value of a request body that may contain XML and checks if it "looks" like xml. This
    /// is a really basic check that just makes sure the first character is a less-than signal and the last trimmed character
    /// is a greater-than signal
    /// </summary>
    private static bool LooksLikeXml(string data)
    {
        if (string.IsNullOrEmpty(data))
            return false;
        // because we're looking for closing tags at the end, we need to make sure this doesn't
        // pass with just simple mentioning if somebody just happens to put < and > around a piece of text
        if (data.Length < 10)
            return false;
        var firstTagIndex = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var c = data[i];
            if (char.IsWhiteSpace(c))
                continue;
            if (c != '<')
                return false;
            firstTagIndex = i;
            break;
        }
        // the closing tag could also have some silly whitespace
        for (var i = data.Length - 1; i > firstTagIndex + 8; i--)
        {
            var c = data[i];
            if (char.IsWhiteSpace(c))
                continue;
            return c == '>';
        }

        return false;
    }

    private static bool TryParseXmlTextParts(string data, out ICollection<StructuredDataInputPart> parsedItems)
    {
        // DTDs are prohibited and no resolver is set, so external entities are never fetched; a
        // DTD makes MoveToContent throw and the input is rejected.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            ValidationType = ValidationType.None,
            ConformanceLevel = ConformanceLevel.Auto
        };

        using var reader = XmlReader.Create(new StringReader(data), settings);
        // Parts are deduplicated by value only, so the same text under two element names is kept
        // once, under the first name seen.
        var parsedInputs = new HashSet<StructuredDataInputPart>(new StructuredDataInputPartsByValueEqualityComparer());
        try
        {
            reader.MoveToContent();
        }
        catch (XmlException e)
        {
            // Matches the reader's message text to log DTD rejection at a lower level than other
            // parse errors.
            if (e.Message.Contains("DTD is prohibited"))
            {
                Logging.GlobalLogger.Trace(() => $"{nameof(XmlDataParser)}: not processing because DTD was detected");
            }
            else
            {
                Logging.GlobalLogger.Debug(() => $"{nameof(XmlDataParser)}: Error in processing XML: {e}");
            }

            parsedItems = null;
            return false;
        }

        parsedItems = new List<StructuredDataInputPart>();

        try
        {
            // Text is attributed to the most recently opened element, not its parent, so text
            // after a child's closing tag takes the child's name.
            string curName = "";
            do
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        curName = reader.Name;
                        if (reader.HasAttributes)
                        {
                            while (reader.MoveToNextAttribute())
                            {
                                // Namespace declarations are skipped; they are markup rather than
                                // user input.
                                if (!reader.Name.StartsWith("xmlns", StringComparison.OrdinalIgnoreCase))
                                {
                                    var value = reader.Value;
                                    parsedInputs.Add(new StructuredDataInputPart(curName, value, UserInputType.XML));
                                }
                            }

                            // Returns to the element node so the following Read moves past the
                            // element, not past an attribute.
                            reader.MoveToElement();
                        }

                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                        // Value leaves the reader in place, so the next Read moves to the
                        // following node.
                        var content = reader.Value;
                        parsedInputs.Add(new StructuredDataInputPart(curName, content, UserInputType.XML));
                        break;
                    default:
                        break;

                }
            } while (reader.Read());
        }
        catch (XmlException e)
        {
            // Any malformed content after the start discards all parts collected so far.
            Logging.GlobalLogger.Debug(() => $"{nameof(XmlDataParser)}: Error in processing XML: {e}");
            parsedItems = null;
            return false;
        }

        parsedItems = parsedInputs;
        return true;
    }

    private class StructuredDataInputPartsByValueEqualityComparer : IEqualityComparer<StructuredDataInputPart>
    {
        /// <summary>
        /// Compares Value with Equals, so a part with a null Value throws when compared.
        /// </summary>
        public bool Equals(StructuredDataInputPart x, StructuredDataInputPart y)
        {
            return ((x == null && y == null) || (x != null && y != null && x.Value.Equals(y.Value)));
        }

        public int GetHashCode(StructuredDataInputPart obj)
        {
            return obj.Value?.GetHashCode() ?? 0;
        }
    }
}
