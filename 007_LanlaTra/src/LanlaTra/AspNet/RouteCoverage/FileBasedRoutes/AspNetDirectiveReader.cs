using System;
using System.Text;

using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using NLog;

namespace LanlaTra.AspNet.RouteCoverage.FileBasedRoutes
{
	/// <summary>
	/// Reads directives from ASP.NET source files and parses them.
	/// </summary>
	public class AspNetDirectiveReader : IAspNetDirectiveReader
	{
		#region Constructors

		/// <summary>
		/// Constructs a <see cref="AspNetDirectiveReader"/>.
		/// </summary>
		/// <param name="file">Reads file into stream.</param>
		/// <param name="keyValueParser">Parses attributes.</param>
		public AspNetDirectiveReader(IFileWrap file, IKeyValueParser keyValueParser)
		{
			this._file = file;
			this._keyValueParser = keyValueParser;
		}

		#endregion

		/// <summary>
		/// Reads a directive from a file, optionally limiting to just one <paramref name="directiveName"/>.
		/// </summary>
		/// <param name="filePath">Path to file.</param>
		/// <param name="directiveName">Optional directive name to limit results to. Compares case-sensitive.</param>
		/// <returns>A directive from within that file.</returns>
		public IAspNetDirective ReadDirective(string filePath, string directiveName = null)
		{
			try
			{
				// Malformed directives throw InvalidOperationException in FindDirective. This
				// catch turns them, and I/O errors, into a null result logged at debug level.
				return FindDirective(filePath, directiveName);
			}
			catch (Exception exception)
			{
				Logger.Debug(exception, () => $"Coverage - Could not read directive from file {filePath.Mask()}.");
			}

			return null;
		}

#region Private Methods - ReadDirective()

		/// <summary>
		/// Reads a directive from a file, starting at the first &lt;%@ sequence.
		/// </summary>
		private IAspNetDirective FindDirective(string filePath, string directiveName = null)
		{
			using (System.IO.Stream stream = _file.OpenRead(filePath))
			using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
			{
				DirectiveState state = DirectiveState.Start;

				int symbol;
				char ch;
				bool singleQuoted = false, doubleQuoted = false;
				StringBuilder name = new StringBuilder();
				StringBuilder attributes = new StringBuilder();
				int position = 0;

				// Read returns -1 at end of stream. Because the test is > 0, a '\0' character also
				// ends the scan.
				while ((symbol = reader.Read()) > 0 && state != DirectiveState.Complete)
				{
					ch = (char)symbol;
					// Counts characters consumed, starting at 1, and is only used in error
					// messages.
					position++;

					// Quote flags only matter in the Attributes state. Quotes anywhere else throw.
					bool insideQuotes = state == DirectiveState.Attributes && (singleQuoted || doubleQuoted);

					//
					// Whitespace ends the name and separates attributes
					//
					if (char.IsWhiteSpace(ch))
					{
						// Whitespace before the name, or between directives, is skipped without
						// changing state.
						if (state == DirectiveState.Name)
						{
							state = DirectiveState.AfterName;
						}

						// Capture whitespace, it separates attributes
						if (state == DirectiveState.Attributes)
						{
							CaptureAttributesOrWhitespace();
						}

						continue;
					}

					//
					// Open bracket sequence <%@
					//
					else if (ch == '<')
					{
					    // Only whitespace may come before a directive. Any other character in the
					    // Start state reaches CaptureAttributesOrWhitespace and throws, so markup
					    // after a non-matching directive ends the search.
					    if (state == DirectiveState.Start)
					    {
					        var first  = reader.Read();
					        // Counts both look-ahead characters before the second is read. If the
					        // stream ends, Read returns -1, the comparison fails and this throws.
					        position += 2;

					        var second = reader.Read();

					        if (first == '%' && second == '@')
					        {
					            state = DirectiveState.AfterOpenBracket;
					            continue;
					        }
					        else
					        {
					            throw new InvalidOperationException(string.Format(
					                "Invalid directive open bracket sequence \"{0}{1}{2}\" at position '{3}' in file '{4}'",
					                ch, first, second, position, filePath));
					        }
					    }

						// Only allowed inside quoted attribute values
						else if (!insideQuotes) {
							throw new InvalidOperationException(
				                string.Format("Unexpected '<' at position '{0}' in file '{1}'", position, filePath));
						}
					}
					//
					// Close bracket sequence %> unless its in single or double quotes
					//
					else if (ch == '%')
					{
						// A directive needs at least one attribute. "<%@ Page %>" gets here in
						// AfterName and throws.
						if (state != DirectiveState.Attributes)
						{
							throw new InvalidOperationException(
				                string.Format("Unexpected '%' at position '{0}' in file '{1}'", position, filePath));
						}
						else if (!insideQuotes)
						{
							// A '%' inside quotes skips this branch and is captured as part of the
							// value.
							int close = reader.Read();
							position++;

							if (close != '>')
							{
								throw new InvalidOperationException(string.Format(
									"Invalid directive close bracket sequence \"{0}{1}\" at position '{2}' in file '{3}'",
									ch, close, position, filePath));
							}

							// IsDone gives Complete or Start. Start means this is not the wanted
							// directive, so its text is discarded and scanning resumes for the
							// next "<%@". Both quote flags are already false here.
							state = IsDone(name.ToString(), directiveName);

							if (state == DirectiveState.Complete)
							{
								break;
							}

							name.Clear();
							attributes.Clear();
							continue;
						}
					}

					//
					// Quotes are only allowed in attributes
					//
					else if (ch == '\'')
					{
						if (state != DirectiveState.Attributes)
						{
							throw new InvalidOperationException(
				                string.Format("Unexpected ''' at position '{0}' in file '{1}'", position, filePath));
						}

						// The quote character falls through to capture, so the key-value parser
						// receives the values with their quotes.
						if (!doubleQuoted)
							singleQuoted = !singleQuoted;
					}

					//
					// Quotes are only allowed in attributes
					//
					else if (ch == '"')
					{
						if (state != DirectiveState.Attributes)
						{
							throw new InvalidOperationException(
				                string.Format("Unexpected '\"' at position '{0}' in file '{1}'", position, filePath));
						}

						if (!singleQuoted)
							doubleQuoted = !doubleQuoted;
					}
					//
					// equals sign directly after a name turns the name into an attribute
					//
					else if (ch == '=')
					{
						//
						// In name = go to attributes
						//
						if (state == DirectiveState.Name)
						{
							// The text so far was a key, not a name, so the name stays empty. For
							// example, "<%@ a=b %>" gives name "" and attributes "a=b".
							attributes.Append(name.ToString());
							name.Clear();
							state = DirectiveState.Attributes;
						}
					}

					//
					// Name characters start the name, or the attributes after the name
					//
					else if (state == DirectiveState.OpenBracket)
					{
						state = DirectiveState.Name;
					}
					else if (state == DirectiveState.AfterOpenBracket)
					{
						state = DirectiveState.Name;
					}
					else if (state == DirectiveState.AfterName)
					{
						// The first non-whitespace character after the name starts the attributes
						// and is captured below.
						state = DirectiveState.Attributes;
					}

					//
					// Regular capture
					//
					CaptureAttributesOrWhitespace();
				}

				//
				// Parse complete directive
				//
				if (state == DirectiveState.Complete)
				{
					// Trim whitespace off the end
					while (char.IsWhiteSpace(attributes[attributes.Length - 1]))
					{
						// Attributes always begin with the non-whitespace character that entered
						// that state, so trimming stops before the buffer is empty.
						attributes.Remove(attributes.Length - 1, 1);
					}

					// <%@ Keyword AttributeName="AttributeValue" AnotherAttribute='AnotherValue' %>
					var attrs = _keyValueParser.Parse(attributes.ToString(), '=', new[] { ' ', '\t', '\r', '\n' });
					return new AspNetDirective(name.ToString(), attrs);
				}
				else
				{
					// The stream ended before a wanted directive was closed.
					return null;
				}

				// Local functions

				void CaptureAttributesOrWhitespace()
				{
					// Uses the current ch, state and position of the enclosing loop.
					if (state == DirectiveState.Name)
					{
						name.Append(ch);
					}
					else if (state == DirectiveState.Attributes)
					{
						attributes.Append(ch);
					}
					else
					{
						throw new System.InvalidOperationException(
							string.Format("Unexpected character '{0}' at position '{1}' in file '{2}'", ch, position, filePath));
					}
				}
			}
		}

#endregion

#region Private Methods - Directive Finder

		// If no name is desired, any directive will do; otherwise we are done reading if it's what we are looking for
		private static DirectiveState IsDone(string parsedName, string desiredName)
		{
			// A null or empty desiredName accepts the first complete directive.
			bool discoverAnyDirective = string.IsNullOrEmpty(desiredName);
			if (discoverAnyDirective)
			{
				return DirectiveState.Complete;
			}

			// Ordinal and case-sensitive, so "page" does not match "Page".
			bool foundRightDirective = string.Equals(parsedName, desiredName);
			return foundRightDirective ? DirectiveState.Complete : DirectiveState.Start;
		}

#endregion

#region Fields

		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AspNetDirectiveReader));

		/// <summary>
		/// Simple directive finder state machine
		/// </summary>
		private enum DirectiveState
		{
			/// <summary>Looking for open-bracket, percent-sign, the start of a directive.</summary>
			Start,

			/// <summary>Looking for directive name.</summary>
			OpenBracket,

			/// <summary>
			/// After the &lt;%@ sequence. So we are looking for the start of the
			/// directive name.
			/// </summary>
			AfterOpenBracket,

			/// <summary>In directive name, looking for whitespace or equal sign.</summary>
			Name,

			/// <summary>
			/// After directive name, looking for attributes.
			/// </summary>
			AfterName,

			/// <summary>In directive attributes, looking for close-bracket.</summary>
			Attributes,

			/// <summary>After directive attributes.</summary>
			AfterAttributes,

			/// <summary>In a close bracket.</summary>
			CloseBracket,

			/// <summary>Finished, looking to see if this is our desired directive.</summary>
			Complete
		}

		/// <summary>
		/// Opens files for reading.
		/// </summary>
		private readonly IFileWrap _file;

		private readonly IKeyValueParser _keyValueParser;

#endregion
	}
}
