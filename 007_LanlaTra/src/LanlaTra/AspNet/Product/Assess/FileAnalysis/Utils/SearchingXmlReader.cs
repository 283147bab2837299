using System;
using System.IO;
using System.Xml;

using NLog;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
    /// <summary>
    /// This class wraps an XmlReader and keeps track of equal elements in the matching node sequence.
    /// </summary>
    public class SearchingXmlReader : IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("SearchingXmlReader");

        private readonly string _xmlPattern;

        private StringReader _xmlStream = null;
        private XmlReader _xmlReader = null;

        private bool _resetReader = false;
        private bool _shouldRead = false;
        private bool _disposedValue = false;

        /// <summary>
        /// Indicates if the expected node sequence was matching.
        /// </summary>
        public bool IsMatching
        {
            get;
            private set;
        }

        public SearchingXmlReader(string xmlPattern)
        {
            _xmlPattern = xmlPattern;
            _xmlStream = new StringReader(xmlPattern);
        }

        /// <summary>
        /// Reads forward to find the next node. This internally does NOT read forward when DoesMatch(...)
        /// returned false or matched a comment.
        /// </summary>
        /// <returns>True, if node is found.</returns>
        public bool Read()
        {
            // After a broken match the pattern restarts from its first node. With CloseInput set,
            // disposing the reader also closes the old StringReader, so a new one is needed.
            if (_resetReader)
            {
                _xmlReader.Dispose();

                _xmlStream = new StringReader(_xmlPattern);
                _xmlReader = null;

                _resetReader = false;
            }

            if (_xmlReader == null)
            {
                // Fragment allows several top-level nodes in the pattern. Ignoring whitespace
                // keeps the pattern's indentation from producing nodes to match.
                _xmlReader = XmlReader.Create(_xmlStream, new XmlReaderSettings
                {
                    ConformanceLevel = ConformanceLevel.Fragment,
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    CloseInput = true,
                });

                // A fresh reader sits before the first node, so it must read once even if the last
                // comparison failed.
                _shouldRead = true;
            }

            if (_shouldRead)
            {
                return _xmlReader.Read();
            }

            // The reader stays on the same pattern node so that the next scanned node is compared
            // against it again.
            return true;
        }

        /// <summary>
        /// Checks if provided arguments match current node in pattern being matched; also keeping track of matching node sequence.
        /// </summary>
        /// <param name="nodeType">Type of XML node to be checked.</param>
        /// <param name="name">Name of XML element (or attribute) to be checked.</param>
        /// <param name="value">Value of XML attribute to be checked.</param>
        /// <returns>True, if matching; or false, otherwise.</returns>
        public bool DoesMatch(XmlNodeType nodeType, string name, string value = null)
        {
            if (_xmlReader == null)
            {
                // Comparisons need a reader that Read has positioned on a pattern node.
                throw new InvalidOperationException("Please call the Read method first.");
            }

            bool isMatching = false;
            bool isComment = false;

            switch (nodeType)
            {
                // Attributes need to be compared specially
                case XmlNodeType.Attribute:
                    var attrValue = _xmlReader.GetAttribute(name);

                    // A missing attribute never matches, and values are compared ordinally, so the
                    // comparison is case-sensitive.
                    isMatching = attrValue != null && string.Equals(value, attrValue, StringComparison.Ordinal);

                    break;

                // Need to be the same node/element
                case XmlNodeType.Element:
                case XmlNodeType.EndElement:
                    isMatching = string.Equals(name, _xmlReader.Name, StringComparison.Ordinal);

                    break;

                case XmlNodeType.Text:
                    isMatching = string.Equals(value, _xmlReader.Value, StringComparison.Ordinal);

                    break;

                // Anything is fine, since matching is really on element/attribute name-value combinations
                case XmlNodeType.Comment:
                    // The pattern reader skips comments, so a scanned comment cannot break the
                    // sequence. It does not consume a pattern node.
                    isMatching = true;
                    isComment = true;

                    break;

                default:
                    // We're skipping None, CDATA, ProcessingInstruction; Whitespace, SignificantWhitespace,
                    // XmlDeclaration, EntityReference, Entity, DocumentType, DocumentFragment, and Notation
                    if (IsMatching)
                    {
                        // Unsupported node types break only a sequence that is in progress.
                        // Outside a match they simply do not match.
                        Logger.Debug(string.Format("Unknown XML node type found while in matching node sequence: {0}", nodeType));

                        isMatching = false;
                    }

                    break;
            }

            if (isMatching)
            {
                IsMatching = true;

                // Comments are ignored by the pattern reader, so it must not move forward
                _shouldRead = !isComment;
            }
            else
            {
                // Do not read forward, since the pattern has to be matched again
                _shouldRead = false;

                // Need to reset it for forwards node sequence matching
                if (IsMatching)
                {
                    // A reset is needed only if pattern nodes were consumed. Otherwise the reader
                    // is still on the pattern's first node.
                    _resetReader = true;
                }

                IsMatching = false;
            }

            return isMatching;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    if (_xmlStream != null)
                    {
                        _xmlStream.Dispose();
                    }

                    if (_xmlReader != null)
                    {
                        _xmlReader.Dispose();
                    }
                }

                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

    }
}
