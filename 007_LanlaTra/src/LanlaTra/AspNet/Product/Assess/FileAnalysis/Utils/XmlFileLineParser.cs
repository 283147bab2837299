using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;

using NLog;

using DalteNo.Logs;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
    public class XmlFileLineParser : ITextFileLineParser
    {
        private static readonly ILogger Logger     = NLogManager.CreateLogger("XmlFileLineParser");
        private static readonly String[] EmptyArray = Array.Empty<string>();
        
        private readonly string       _content;
        private          string[]     _lines;

        /// <summary>
        /// Splitting the lines here fills the cache so the count can be logged.
        /// </summary>
        public XmlFileLineParser(String content)
        {
            _content = content;
            var fileLineCount = FileLines.Length;
            Logger.Debug(() => $"XmlFileLineParser.ctor - fileLineCount: {fileLineCount}");
        }

        public string[] FileLines
        {
            // Both CRLF and LF endings are split, so line numbers agree with what XmlReader
            // reports.
            get { return _lines ?? (_lines = _content?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None) ?? EmptyArray); }
        }

        /// A word on 'matching' below: the 'text' (aka vulnerability) may actually come from more than one line of the source document.

        /// Also, the rule creates the vulnerability starting with crossdomain.xml in IIS, and working its way out from the DOM tree node that's found
        /// as contributing to an oversharing situation.  The rule will pass along that tree node's OuterXML as the 'text (aka, 'vulnerability').
        /// The above allows any multi-line formatting the customer may have done to be leveraged to find the precise line on which the tag that 
        /// was found as overly sharing appears, per the rule.

        public TextFileLine[] GetMatchingLines(string text)
        {
            if (string.IsNullOrWhiteSpace(_content) || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // The searcher walks the node stream of the fragment while the reader walks the whole
            // file in lockstep, and a mismatch resets the recorded start.
            using (var searcher = new SearchingXmlReader(text))
            using (var reader = XmlReader.Create(new StringReader(_content), new XmlReaderSettings()
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,   // Comments aren't expected to contain vulnerabilities
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null, // This is our limiter: no internet connections for this
                CloseInput = true
            }))
            {
                int firstMatchLineNumber = -1;
                int lastMatchLineNumber = -1;
                bool compareAgain = false;

                // Both reads come first, so the loop ends when either stream runs out, and on a
                // match the reader is left just past the matched fragment. A node that broke a
                // partial match is not read past: it is compared again with the first pattern node.
                while (searcher.Read() && (compareAgain || reader.Read()))
                {
                    compareAgain = false;
                    if (searcher.DoesMatch(reader.NodeType, reader.Name, reader.Value))
                    {
                        // XmlReader.Create returns a reader that implements IXmlLineInfo, with
                        // 1-based line numbers.
                        var lineInfo = (IXmlLineInfo)reader;
                        if (firstMatchLineNumber == -1)
                        {
                            firstMatchLineNumber = lineInfo.LineNumber; // save the first line when it matches
                        }

                        if (reader.HasAttributes)
                        {
                            // Attributes are compared in document order, and the first one that
                            // differs stops the check.
                            while (reader.MoveToNextAttribute())
                            {
                                if (!searcher.DoesMatch(reader.NodeType, reader.Name, reader.Value))
                                {
                                    firstMatchLineNumber = -1;
                                    break;
                                }
                            }
                            // note the last line of the element;  may not be the last line of the vulnerability
                            lastMatchLineNumber = lineInfo.LineNumber;
                            // Returning to the element keeps Read() moving on from the element and
                            // not from an attribute.
                            reader.MoveToElement();
                        }
                        else
                        {
                            // An element with no attributes clears the end, so the reader's
                            // current line is used as the end instead.
                            lastMatchLineNumber = -1;
                        }
                    }
                    else
                    {
                        // if the node doesn't match, start over
                        compareAgain = firstMatchLineNumber != -1;
                        firstMatchLineNumber = -1;
                        lastMatchLineNumber = -1;
                    }
                }

                if (!searcher.IsMatching)
                {
                    return null;
                }

                var matchingLines = new List<TextFileLine>();

                var endLineInfo = (IXmlLineInfo)reader;
                // For example, a first match on line 3 and an end on line 5 give 5 - 3 + 1 = 3
                // lines.
                var lineCount = (lastMatchLineNumber == -1 ? endLineInfo.LineNumber : lastMatchLineNumber) - firstMatchLineNumber + 1;
                for (var i = 0; i < lineCount; i++)
                {
                    // FileLines is 0-based while line numbers are 1-based, hence the minus one.
                    matchingLines.Add(new TextFileLine(FileLines[firstMatchLineNumber + i - 1], firstMatchLineNumber + i));
                }

                return matchingLines.ToArray();
            }
        }

    }
}
