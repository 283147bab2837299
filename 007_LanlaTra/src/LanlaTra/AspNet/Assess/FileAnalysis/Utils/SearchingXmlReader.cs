/*
 * Steps through an XML pattern fragment one node at a time and checks each document node that
 * callers pass in against the current pattern node. Callers alternate two calls. Read moves the
 * pattern forward or holds it in place. DoesMatch compares one node and decides whether the next
 * Read advances, holds, or rewinds to the first pattern node. Once Read returns false, IsMatching
 * shows whether the whole pattern matched.
 */
namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
	using System;
	using System.IO;
	using System.Text;
	using System.Xml;
	using DalteNo.Logs;
	using NLog;

	public class SearchingXmlReader : IDisposable
	{
		#region Members

		public bool IsMatching { get; private set; }
		private readonly MemoryStream _xmlStream;
		private XmlReader _xmlReader;
		private bool _resetReader;
		private bool _shouldRead;
		private bool _disposedValue;

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(SearchingXmlReader));
		#endregion

		public SearchingXmlReader(string xmlPattern)
		{
			_xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xmlPattern));
		}

		public bool Read()
		{
			// A mismatch that broke a partial match sets this flag. The pattern reader is rebuilt
			// over the rewound stream so matching restarts at the first pattern node.
			if (_resetReader)
			{
				_xmlReader?.Dispose();
				_xmlStream.Position = 0;
				_xmlReader = null;
				_resetReader = false;
			}

			if (_xmlReader == null)
			{
				// Fragment conformance lets the pattern hold sibling elements without a single
				// root.
				_xmlReader = XmlReader.Create(_xmlStream, new XmlReaderSettings
				{
					ConformanceLevel = ConformanceLevel.Fragment,
					IgnoreWhitespace = true,
					IgnoreComments = true
				});
				_shouldRead = true;
			}

			// When _shouldRead is false the reader is not moved forward, so the same pattern node
			// is compared again.
			return !_shouldRead || _xmlReader.Read();
		}

		public bool DoesMatch(XmlNodeType nodeType, string name, string value = null)
		{
			if (_xmlReader == null)
			{
				throw new InvalidOperationException("Please call the Read method first.");
			}

			bool matches = false;
			var isCommentNode = false;

			switch (nodeType)
			{
				case XmlNodeType.Attribute:
					var attrValue = _xmlReader.GetAttribute(name);
					matches = attrValue != null && string.Equals(value, attrValue, StringComparison.Ordinal);
					break;
				case XmlNodeType.Element:
				case XmlNodeType.EndElement:
					matches = string.Equals(name, _xmlReader.Name, StringComparison.Ordinal);
					break;
				case XmlNodeType.Text:
					matches = string.Equals(value, _xmlReader.Value, StringComparison.Ordinal);
					break;
				// A comment counts as a match but clears _shouldRead, so the pattern position is
				// held.
				case XmlNodeType.Comment:
					matches = true;
					isCommentNode = true;
					break;
				default:
					if (IsMatching)
					{
						Logger.Debug(string.Format("Unknown XML node type found while in matching node sequence: {0}", nodeType));
						matches = false;
					}
					break;
			}

			// If we know this element is not going to match, then 
			// reset the XML document and wait until the next call
			// to the Read method to restart the checking process.
			if (!matches)
			{
				_shouldRead = false;

				// Only a mismatch that follows at least one match rewinds the pattern; a mismatch
				// from the start just holds position.
				if (IsMatching)
				{
					_resetReader = true;
				}

				IsMatching = false;
			}
			else
			{
				IsMatching = true;
				_shouldRead = !isCommentNode;
			}

			return matches;
		}

		#region IDispose Implementation

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					_xmlStream?.Dispose();
					_xmlReader?.Dispose();
				}
				_disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion IDispose Implementation
	}
}
