namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Xml;
	using DalteNo.Logs;
	using NLog;

	public class XmlFileLineParser : ITextFileLineParser
	{
		#region Members

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlFileLineParser));
		private static readonly string[] EmptyArray = new string[] { };
		private readonly string _content;
		private string[] _lines;

		public string[] FileLines
		{
			get
			{
				// Handles both CRLF and LF line endings.
				return _lines ?? (_lines = _content == null ? EmptyArray : _content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
			}
		}

		#endregion

		public XmlFileLineParser(string content)
		{
			_content = content;
			var fileLineCount = FileLines.Length;
			Logger.Debug(() => string.Format("XmlFileLineParser.ctor - fileLineCount: {0}", fileLineCount));
		}

		public TextFileLine[] GetMatchingLines(string text)
		{
			// Blank content or a blank pattern returns null, meaning no match.
			if (string.IsNullOrWhiteSpace(_content) || string.IsNullOrWhiteSpace(text))
			{
				return null;
			}

			// Convert the XML match string to a stream so we can get access to the line number
			using (SearchingXmlReader matchNodeXml = new SearchingXmlReader(text))
			using (MemoryStream contentStream = new MemoryStream(Encoding.UTF8.GetBytes(_content)))
			using (XmlReader reader = XmlReader.Create(contentStream, new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true }))
			{
				// count holds the 1-based line of the first matched node, and matchStop the line
				// of the last element whose attributes were checked; -1 means unset.
				var count = -1;
				var matchStop = -1;
				var compareAgain = false;

				// The pattern reader goes first, so the loop stops once the pattern is used up or
				// the document ends. A node that broke a partial match is not read past: it is
				// compared again with the first pattern node.
				while (matchNodeXml.Read() && (compareAgain || reader.Read()))
				{
					compareAgain = false;
					if (matchNodeXml.DoesMatch(reader.NodeType, reader.Name, reader.Value))
					{
						IXmlLineInfo lineInfo = (IXmlLineInfo)reader;

						if (count == -1)
						{
							count = lineInfo.LineNumber;
						}

						if (reader.HasAttributes)
						{
							// Attributes are checked in document order, so the pattern has to list
							// them in the same order.
							while (reader.MoveToNextAttribute())
							{
								if (!matchNodeXml.DoesMatch(reader.NodeType, reader.Name, reader.Value))
								{
									count = -1;
									break;
								}
							}
							matchStop = lineInfo.LineNumber;
							// Returns to the element so the next Read moves to the next node and
							// not past an attribute.
							reader.MoveToElement();
						}
						else
						{
							matchStop = -1;
						}
					}
					else if (count != -1 || matchStop != -1)
					{
						compareAgain = count != -1;
						count = -1;
						matchStop = -1;
					}
				}

				// Only a sequence that was still matching when the loop ended is reported.
				if (!matchNodeXml.IsMatching)
				{
					return null;
				}

				List<TextFileLine> matchLine = new List<TextFileLine>();
				IXmlLineInfo info = (IXmlLineInfo)reader;
				// Lines from count through the end line inclusive; for example, count 3 and an end
				// of 5 give 3 lines.
				int currentCount = (matchStop == -1 ? info.LineNumber : matchStop) - count + 1;

				for (var i = 0; i < currentCount; i++)
				{
					// FileLines is zero-based while line numbers start at 1, hence the -1.
					matchLine.Add(new TextFileLine(FileLines[count + i - 1], count + i));
				}

				return matchLine.ToArray();
			}
		}
	}
}
