/*
 * Finds user input that crosses SQL token boundaries in a query. A character-by-character state
 * machine, run by ScanTokenBoundaries, records in ascending order the offsets where tokens,
 * numbers and quoted strings start and end into TokenBoundaries. FindInjections then finds each
 * case-insensitive occurrence of every input's vector and reports it when a recorded boundary
 * falls strictly inside that occurrence. Subclasses supply the dialect rules for escape
 * characters, escape-block delimiters and doubled quotes. TokenBoundaries is computed only when it
 * is null, so later checks reuse it until ScanTokenBoundaries runs again.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using DalteNo.TeamServerMessages.Details;
    using NLog;

    /// <summary>
    /// Sql Scanner implemented as a statemcahine.
    /// </summary>
    public abstract class AbstractSqlScanner
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AbstractSqlScanner");

        /// <summary>
        /// One shared list instance is returned by FindInjections when there are no inputs, so
        /// every such call gets the same object.
        /// </summary>
        protected static readonly List<SqlInjectionDetailsDTM> EmptyMatches = new List<SqlInjectionDetailsDTM>();

        /// <summary>
        /// Ascending character offsets where tokens begin or end. Each ScanTokenBoundaries call
        /// rebuilds it from scratch, and the Process methods fill it as they change state.
        /// </summary>
        public List<int> TokenBoundaries;

        /// <summary>
        /// Dialect hooks. Inside quotes and escape blocks, an escape character makes the scanner
        /// skip the character after it. The sequence start and end characters delimit an escape
        /// block.
        /// </summary>
        protected abstract bool IsEscapeCharacter(char c);

        protected abstract bool DoesSupportStringEscapeSequences();

        protected abstract bool IsStringEscapeSequenceStart(char c);

        protected abstract bool IsStringEscapeSequenceEnd(char c);

        /// <summary>
        /// When true, a doubled quote inside a string of that quote kind is read as a literal quote
        /// and does not close the string.
        /// </summary>
        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();

        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        protected enum State
        {
            InsideToken,
            InsideNumber,
            ExpectingToken,
            InsideDoublequote,
            InsideSinglequote,
            InsideStringEscapeBlock,
            /// <summary>
            /// Never kept as the current state. The scan loop treats it as an order to skip one
            /// character and return to the previous state.
            /// </summary>
            SkipNextCharacter
        }

        /// <summary>
        /// Takes the query and the user inputs and checks to see if any of the data crosses a boundary.
        /// It returns a list of SqlInjectionDetails with every injection found; the list is empty otherwise.
        /// </summary>
        public List<SqlInjectionDetailsDTM> FindInjections(string query, List<UserInputDTM> inputs)
        {
            // A null or empty input list returns the shared empty list without scanning.
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            var result = new List<SqlInjectionDetailsDTM>();
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                // Scan returns null, not an empty list, when nothing crosses a boundary, so
                // Effective is set only on inputs that produced at least one finding.
                var injections = Scan(query, input);
                if (injections != null)
                {
                    result.AddRange(injections);
                    input.Effective = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Scans the query and user input.
        /// Returns the injections found, or null if there are none.
        /// </summary>
        private List<SqlInjectionDetailsDTM> Scan(string query, UserInputDTM input)
        {
            List<SqlInjectionDetailsDTM> matches = null;

            var match = input.GetVector();
            var start = 0;
            // An empty vector is never searched, because IndexOf would match it at offset 0 and at
            // every later offset.
            var index = match.Length == 0 ? -1 : query.IndexOf(match, StringComparison.OrdinalIgnoreCase);
            while (index != -1)
            {
                var injection = CheckIfCrossesBoundary(query, index, input);
                if (injection != null)
                {
                    if (matches == null)
                    {
                        matches = new List<SqlInjectionDetailsDTM>();
                    }

                    matches.Add(injection);
                }

                // Advancing by one instead of by the match length also finds overlapping
                // occurrences, e.g. vector "aa" in "aaa" matches at 0 and at 1.
                start = index + 1;
                index = query.IndexOf(match, start, StringComparison.OrdinalIgnoreCase);
            }

            return matches;
        }

        /// <summary>
        /// Performs a simple bucket algorithm.  Check to see if our range is in the middle of an existing bucket.
        /// </summary>
        /// <returns>SqlInjectionDetails if an injection is found, null otherwise.</returns>
        private SqlInjectionDetailsDTM CheckIfCrossesBoundary(string query, int index, UserInputDTM input)
        {
            var value = input.GetVector();
            // Boundaries are built on the first match and then reused for every later match and
            // input.
            if (this.TokenBoundaries == null)
            {
                ScanTokenBoundaries(query);
            }

            var inputBoundary = 0;
            // For example, "a = 'x'" yields boundaries 0,1,2,3,4,6. Input x' matched at 5 ends at
            // 7; the first boundary past 5 is 6 < 7, so it is reported with BoundaryOverrunIndex 6
            // and InputBoundaryIndex 4. Input x alone ends at 6 and gives null.
            for (var i = 0; i < this.TokenBoundaries.Count; i++)
            {
                var boundary = this.TokenBoundaries[i];
                // Boundaries at or before the match start are passed over, and the last one is
                // kept as the start of the token holding the input.
                if (boundary <= index)
                {
                    inputBoundary = boundary;
                    continue;
                }

                // Compares against the match start plus the input length. For example, with a token
                // starting at 10, a match at 12 of length 5 and the next boundary at 16, 16 < 17
                // gives an injection.
                if (boundary >= (index + value.Length))
                {
                    return null;
                }

                return new SqlInjectionDetailsDTM(query)
                {
                    Start = index,
                    Input = input,
                    End = index + value.Length,
                    BoundaryOverrunIndex = boundary,
                    InputBoundaryIndex = inputBoundary
                };
            }

            // No boundary after the match start means the match lies within the last token.
            return null;
        }

        /// <summary>
        /// Scans the query and adds the BoundaryOverrun and TokenBoundaryIndices values for use in the SqlInjection rule. 
        /// </summary>
        public List<string> ScanTokenBoundaries(string query)
        {
            // Records boundaries only; with token building off, the returned list is null.
            return ScanTokenBoundaries(query, false);
        }

        private List<string> ScanTokenBoundaries(string query, bool buildTokens)
        {
            // A fresh list drops any boundaries from an earlier query.
            TokenBoundaries = new List<int>();

            State lastState;
            State state = State.ExpectingToken;

            // Only used if tokens needs to be built
            var tokenBuilder = buildTokens ? new StringBuilder() : null;
            List<string> tokens = buildTokens ? new List<string>() : null;

            for (var i = 0; i < query.Length; i++)
            {
                var c = query[i];

                // Saved so a skip can restore it and token building can detect a change.
                lastState = state;
                var optionalState = this.ProcessState(state, c, i, query);
                // Null comes only from the unexpected-state branch of ProcessState; the character
                // is then ignored and the state is kept.
                if (optionalState == null)
                {
                    continue;
                }

                state = optionalState.Value;
                if (state == State.SkipNextCharacter)
                {
                    // Skipping consumes the character after an escape or a doubled quote, so it is
                    // not read as a closing quote. The skipped character is not appended to the
                    // token builder.
                    i++;
                    state = lastState;
                }

                // Build tokens if we need to
                if (buildTokens)
                {
                    // A change of state closes the current token; otherwise the character extends
                    // it.
                    if (state != lastState)
                    {
                        ProcessStateChange(tokenBuilder, tokens, c, lastState);
                    }
                    else
                    {
                        tokenBuilder.Append(c);
                    }
                }
            }

            if (buildTokens)
            {
                // Flushes the last pending token. ExpectingToken is an unquoted state, so the
                // newline only seeds a builder that is then dropped.
                ProcessStateChange(tokenBuilder, tokens, '\n', State.ExpectingToken);
            }

            return tokens;
        }

        private static void ProcessStateChange(
            StringBuilder tokenBuilder,
            List<string> tokens,
            char lastTokenChar,
            State originalState)
        {
            // When a quoted state ends, the closing quote belongs to the string token and is
            // appended before the token is emitted. Otherwise the token is emitted as it stands,
            // and the current character starts the next one.
            var isQuotedState = IsQuotedState(originalState);
            string value;
            if (isQuotedState)
            {
                tokenBuilder.Append(lastTokenChar);
                value = tokenBuilder.ToString();
                tokens.Add(value);
                tokenBuilder.Length = 0;
            }
            else
            {
                value = tokenBuilder.ToString();
                tokens.Add(value);
                tokenBuilder.Length = 0;
                tokenBuilder.Append(lastTokenChar);
            }
        }

        protected static bool IsQuotedState(State originalState)
        {
            return originalState == State.InsideSinglequote || originalState == State.InsideDoublequote
                || originalState == State.InsideStringEscapeBlock;
        }

        /// <summary>
        /// Maps each stored state to its handler; every handler returns a non-null state.
        /// </summary>
        protected State? ProcessState(State state, char c, int offset, string query)
        {
            State? result = null;
            switch (state)
            {
                case State.ExpectingToken:
                    result = this.ProcessExpectingToken(c, offset, query);
                    break;
                case State.InsideNumber:
                    result = this.ProcessNumber(c, offset);
                    break;
                case State.InsideToken:
                    result = this.ProcessInsideToken(c, offset);
                    break;
                case State.InsideDoublequote:
                    result = this.ProcessDoubleQuote(c, offset, query);
                    break;
                case State.InsideSinglequote:
                    result = this.ProcessSingleQuote(c, offset, query);
                    break;
                case State.InsideStringEscapeBlock:
                    result = this.ProcessEscapeBlock(c, offset, query);
                    break;
                default:
                    // Returns null, which makes the scan loop ignore this character.
                    Logger.Warn("Reached strange state at state={0},offset={1}", state, offset);
                    break;
            }

            return result;
        }

        protected internal bool FindEscapedStringBoundary(int start, string query)
        {
            // The search includes the start character itself, so if a dialect's start and end
            // characters are the same, this returns true at once.
            for (var i = start; i < query.Length; i++)
            {
                var isStringEscapeSequenceEnd = this.IsStringEscapeSequenceEnd(query[i]);
                if (!isStringEscapeSequenceEnd)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        protected State ProcessNumber(char c, int offset)
        {
            var isDigit = char.IsDigit(c);
            // Digits and dots extend the number. Any other character records a boundary at its
            // offset and is consumed here, not re-read as a token start; e.g. "12)" puts the
            // boundary at the ')' and moves to ExpectingToken.
            if (!isDigit && c != '.')
            {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }

            return State.InsideNumber;
        }

        protected State ProcessSingleQuote(char c, int offset, string query)
        {
            var isEscapeCharacter = this.IsEscapeCharacter(c);
            if (!isEscapeCharacter)
            {
                switch (c)
                {
                    case '\'':
                        // With doubled-quote escaping, the first quote of a pair, as in it''s,
                        // skips the second and stays in the string.
                        if (this.DoesSingleQuoteEscapeInsideSingleQuotes()
                            && IsSingleQuote(query, offset + 1))
                        {
                            return State.SkipNextCharacter;
                        }

                        break;
                    default:
                        return State.InsideSinglequote;
                }
            }
            else
            {
                // An escape character skips the next character, so an escaped quote does not close
                // the string.
                return State.SkipNextCharacter;
            }

            // On a closing quote the boundary is recorded at the quote's own offset.
            TokenBoundaries.Add(offset);
            return State.ExpectingToken;
        }

        protected State ProcessDoubleQuote(char c, int offset, string query)
        {
            var isEscapeCharacter = this.IsEscapeCharacter(c);
            if (!isEscapeCharacter)
            {
                switch (c)
                {
                    case '\"':
                        if (this.DoesDoubleQuoteEscapeInsideDoubleQuotes()
                            && IsDoubleQuote(query, offset + 1))
                        {
                            return State.SkipNextCharacter;
                        }

                        break;
                    default:
                        return State.InsideDoublequote;
                }
            }
            else
            {
                return State.SkipNextCharacter;
            }

            TokenBoundaries.Add(offset);
            return State.ExpectingToken;
        }

        protected State ProcessEscapeBlock(char c, int offset, string query)
        {
            var isEscapeCharacter = this.IsEscapeCharacter(c);
            if (isEscapeCharacter)
            {
                return State.SkipNextCharacter;
            }

            var isStringEscapeSequenceEnd = this.IsStringEscapeSequenceEnd(c);
            // The end character returns to InsideToken without recording a boundary, so the block
            // and the text after it count as one token until a separator.
            if (isStringEscapeSequenceEnd)
            {
                return State.InsideToken;
            }

            return State.InsideStringEscapeBlock;
        }

        protected State ProcessExpectingToken(char c, int offset, string query)
        {
            switch (c)
            {
                case '\'':
                    // Opening quotes record the boundary at the quote's offset.
                    this.TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '\"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
                default:
                    var isStringEscapeSequenceStart = this.IsStringEscapeSequenceStart(c);
                    if (isStringEscapeSequenceStart)
                    {
                        // An escape block is entered only if an end character exists from here on.
                        // Otherwise the character falls through and is treated as a digit,
                        // whitespace or ordinary token start.
                        var stringTerminates = this.FindEscapedStringBoundary(offset, query);
                        if (stringTerminates)
                        {
                            TokenBoundaries.Add(offset);
                            return State.InsideStringEscapeBlock;
                        }
                    }

                    var isDigit = char.IsDigit(c);
                    if (isDigit)
                    {
                        TokenBoundaries.Add(offset);
                        return State.InsideNumber;
                    }

                    break;
            }

            var isWhiteSpace = char.IsWhiteSpace(c);
            // Whitespace between tokens records nothing.
            if (isWhiteSpace)
            {
                return State.ExpectingToken;
            }

            TokenBoundaries.Add(offset);
            return State.InsideToken;
        }

        protected State ProcessInsideToken(char c, int offset)
        {
            switch (c)
            {
                case '\'':
                    TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '\"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
                default:
                    var isStringEscapeSequenceStart = this.IsStringEscapeSequenceStart(c);
                    if (isStringEscapeSequenceStart)
                    {
                        // Unlike ProcessExpectingToken, this enters the block with no boundary and
                        // no check for a closing character.
                        return State.InsideStringEscapeBlock;
                    }

                    switch (c)
                    {
                        // These operators and whitespace end a token at their offset. Other
                        // punctuation, such as commas and parentheses, stays inside the token.
                        case '+':
                        case '=':
                        case '*':
                        case '^':
                        case '-':
                            TokenBoundaries.Add(offset);
                            return State.ExpectingToken;
                        default:
                            var isWhiteSpace = char.IsWhiteSpace(c);
                            if (isWhiteSpace)
                            {
                                TokenBoundaries.Add(offset);
                                return State.ExpectingToken;
                            }

                            return State.InsideToken;
                    }
            }
        }

        protected internal static bool IsDoubleQuote(string query, int index)
        {
            // An out-of-range index, as in a lookahead past a final quote, gives false instead of
            // throwing.
            if (index < 0 || index >= query.Length)
            {
                return false;
            }

            return query[index] == '"';
        }

        protected internal static bool IsSingleQuote(string query, int index)
        {
            // Same range check as IsDoubleQuote, used for the doubled single-quote lookahead.
            if (index < 0 || index >= query.Length)
            {
                return false;
            }

            return query[index] == '\'';
        }
    }
}
