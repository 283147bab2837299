/*
 * Scans the top of an ASP.NET markup file one character at a time to pull out a single `<%@ Name
 * key=value ... %>` directive without a full HTML parser, then passes the collected attribute text
 * to the injected key/value parser. ReadDirective is the public entry: it calls FindDirective and
 * turns any exception, from I/O or from malformed markup, into a debug log entry and a null
 * result. FindDirective runs a small state machine over a StreamReader opened through the injected
 * file wrapper. It skips `<%-- --%>` comments and, when a name is requested, skips earlier
 * directives whose names differ until IsDone reports a match.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes
{

    // This is all a manual POS (situation-specific garbage) to save from having to rely on
    // an inefficient HtmlParser to parse the directive section of the file.
    // It can be improved/managed if more directive types are interrogated.
    public class AspNetDirectiveReader : IAspNetDirectiveReader
    {
        /// <summary>
        /// States of the directive scanner: FindDirective adds to the name buffer only in Name and
        /// to the attribute buffer only in Attributes.
        /// </summary>
        private enum DirectiveState
        {
            Start,
            OpenBracket,
            AfterOpenBracket,
            Name,
            AfterName,
            Attributes,
            AfterAttributes,
            InComment,
            CloseBracket,
            Complete
        }

        private static readonly ILogger     Logger = NLogManager.CreateLogger(nameof(AspNetDirectiveReader));

        /// <summary>
        /// This IFileWrap instance is injected and managed by Dependency Injection.
        /// </summary>
        private readonly IFileWrap          _file;

        /// <summary>
        /// This IKeyValueParser instance is injected and managed by Dependency Injection.
        /// </summary>
        private readonly IKeyValueParser    _keyValueParser;

        public AspNetDirectiveReader(IFileWrap file, IKeyValueParser keyValueParser)
        {
            _file           = file;
            _keyValueParser = keyValueParser;
        }

        /// <summary>
        /// Every failure, including the InvalidOperationException thrown for malformed markup and
        /// errors from opening or reading the file, is logged at debug level with the path masked,
        /// so callers see either a directive or null.
        /// </summary>
        [SuppressMessage("ReSharper", "CatchAllClause")]
        public IAspNetDirective ReadDirective(string filePath, string directiveName = null)
        {
            try
            {
                return FindDirective(filePath, directiveName);
            }
            catch (Exception e)
            {
                Logger.Debug(e, () => $"Coverage - Could not read directive from file {Log.Mask(filePath)}.");
            }

            return null;
        }

        /// <summary>
        /// Parses the directive section at the top of the specified file.
        /// </summary>
        /// <param name="filePath">The path to the aspx file to be parsed for a directive.</param>
        /// <param name="directiveName">The name of the desired directive, such as 'Page' or 'Control' or 'WebService'.
        /// This method will search for the first directive in the file if not specified.</param>
        private IAspNetDirective FindDirective(string filePath, string directiveName = null)
        {
            using (var readStream = _file.OpenRead(filePath))
            using (var streamReader = new System.IO.StreamReader(readStream))
            {
                DirectiveState state = DirectiveState.Start;
                int charCode;
                // position counts the characters consumed and is used only in error messages.
                int position = 0;
                // These flags mark an open quoted attribute value, where '<', '%' and the other
                // kind of quote lose their special meaning.
                bool singleQuotationMark = false;
                bool doubleQuotationMark = false;
                System.Text.StringBuilder name = new System.Text.StringBuilder();
                System.Text.StringBuilder attributes = new System.Text.StringBuilder();
                // Read returns -1 at end of stream, and reaching the end without a Complete
                // directive yields null below; Complete is tested only after the next character
                // has been read.
                while ((charCode = streamReader.Read()) > 0 && state != DirectiveState.Complete)
                {
                    char c = (char)charCode;
                    position++;
                    bool isInsideQuotationMark = state == DirectiveState.Attributes
                                                 && (singleQuotationMark || doubleQuotationMark);

                    // If we're in a comment wait for its end.
                    if (state == DirectiveState.InComment)
                    {
                        // Inside a comment the scanner looks for the exact sequence '-', '-', '%',
                        // '>'; a mismatch drops the characters read so far, and a full match
                        // returns to Start so a later directive can still be found.
                        if (c != '-')
                            continue;

                        int dash2 = streamReader.Read();
                        position++;

                        if (dash2 != '-')
                            continue;

                        int percent = streamReader.Read();
                        position++;

                        if (percent != '%')
                            continue;

                        int closeBracket = streamReader.Read();
                        position++;

                        if (closeBracket != '>')
                            continue;

                        state = DirectiveState.Start;
                        if (state == DirectiveState.Start)
                            continue;
                    }

                    if (!char.IsWhiteSpace(c))
                    {
                        switch (c)
                        {
                            case '<':
                                // At Start, '<' must begin either '<%@' or the comment opener
                                // '<%--', and anything else throws. Example: for '<%@ Page', the
                                // scanner moves to AfterOpenBracket and skips the whitespace
                                // before 'Page'.
                                if (state == DirectiveState.Start)
                                {
                                    int percent = streamReader.Read();
                                    int second = streamReader.Read();

                                    if (percent != '%' || (second != '@' && second != '-'))
                                        throw new InvalidOperationException(
                                            $"Invalid directive open bracket sequence \"{c}{(char)percent}{(char)second}\" at position '{position}' in file '{filePath}'");

                                    if (second == '-')
                                    {
                                        int third = streamReader.Read();
                                        if (third != '-')
                                            throw new InvalidOperationException(
                                                $"Invalid directive open bracket sequence \"{c}{(char)percent}{(char)second}{(char)third}\" at position '{position}' in file '{filePath}'");

                                        position += 3;
                                        state = DirectiveState.InComment;
                                        if (state != DirectiveState.Start)
                                            continue;
                                    }

                                    state = DirectiveState.AfterOpenBracket;
                                    position += 2;
                                    continue;    
                                }

                                // Outside Start, '<' is allowed only inside a quoted attribute
                                // value, where it falls through and is appended.
                                if (!isInsideQuotationMark)
                                    throw new InvalidOperationException(
                                        $"Unexpected '<' at position '{position}' in file '{filePath}'");
                                break;

                            case '%':
                                if (isInsideQuotationMark)
                                    break;

                                // An unquoted '%' in Attributes must be followed by '>'. IsDone
                                // then decides the outcome: a match ends the loop with both
                                // buffers intact, while a mismatch clears them and resumes at
                                // Start.
                                if (state == DirectiveState.Attributes)
                                {
                                    int c2 = streamReader.Read();
                                    position++;
                                    if (c2 != '>')
                                        throw new InvalidOperationException(
                                            $"Invalid directive close bracket sequence \"{c}{c2}\" at position '{position}' in file '{filePath}'");

                                    state = IsDone(name.ToString(), directiveName);
                                    if (state == DirectiveState.Complete)
                                        continue;
                                    name.Clear();
                                    attributes.Clear();
                                    continue;
                                }

                                throw new InvalidOperationException(
                                    $"Unexpected '%' at position '{position}' in file '{filePath}'");

                            // Quotes are legal only in Attributes and are still appended, so the
                            // key/value parser sees them; a quote of one kind is literal while the
                            // other kind is open.
                            case '\'':
                                if (state != DirectiveState.Attributes)
                                    throw new InvalidOperationException(
                                        $"Unexpected ''' at position '{position}' in file '{filePath}'");

                                if (!doubleQuotationMark)
                                    singleQuotationMark = !singleQuotationMark;
                                break;

                            case '"':
                                if (state != DirectiveState.Attributes)
                                    throw new InvalidOperationException(
                                        $"Unexpected '\"' at position '{position}' in file '{filePath}'");

                                if (!singleQuotationMark)
                                    doubleQuotationMark = !doubleQuotationMark;
                                break;

                            // An '=' seen while still in Name moves the collected text into the
                            // attribute buffer; in any other state it falls through to the append
                            // step below.
                            case '=':
                                if (state != DirectiveState.Name)
                                    break;

                                attributes.Append(name.ToString());
                                name.Clear();
                                state = DirectiveState.Attributes;
                                break;

                            // Example: in '<%@ Page Language=...', 'P' moves the state to Name and
                            // 'L' moves it from AfterName to Attributes.
                            default:
                                if (state == DirectiveState.OpenBracket || state == DirectiveState.AfterOpenBracket)
                                    state = DirectiveState.Name;
                                else if (state == DirectiveState.AfterName)
                                    state = DirectiveState.Attributes;
                                break;
                        }
                    }
                    else
                    {
                        // Whitespace ends the name and is kept only inside the attribute text,
                        // where it separates the pairs.
                        if (state == DirectiveState.Name)
                            state = DirectiveState.AfterName;

                        if (state != DirectiveState.Attributes)
                            continue;
                    }

                    // A character that reaches here outside Name or Attributes, such as text
                    // before the first '<', throws.
                    if (state == DirectiveState.Name)
                        name.Append(c);
                    else if (state == DirectiveState.Attributes)
                        attributes.Append(c);
                    else
                        throw new InvalidOperationException(
                            $"Unexpected character '{c}' at position '{position}' in file '{filePath}'");
                }

                if (state != DirectiveState.Complete)
                    return null;

                // Trims the whitespace left before '%>'. Attributes is entered only on a
                // non-whitespace character, so the first character in the buffer is never
                // whitespace and the loop stops before the buffer is empty.
                while (char.IsWhiteSpace(attributes[attributes.Length - 1]))
                    attributes.Remove(attributes.Length - 1, 1);

                // Example: 'Language="C#" AutoEventWireup="true"' is split on '=' and on space,
                // tab, CR or LF into two entries.
                var attributesCollection = _keyValueParser.Parse(attributes.ToString(), '=', ' ', '\t', '\r', '\n');
                return new AspNetDirective(name.ToString(), attributesCollection);
            }
        }

        /// <summary>
        /// With no requested name the first directive wins. Otherwise string.Equals compares the
        /// names ordinally and case-sensitively, and Start tells FindDirective to keep scanning.
        /// </summary>
        private static DirectiveState IsDone(string parsedName, string desiredName)
        {
            if(string.IsNullOrEmpty(desiredName) || string.Equals(parsedName, desiredName))
                return DirectiveState.Complete;

            return DirectiveState.Start;
        }
    }
}
