using System;
using System.Collections.Generic;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Goes through a SQL query, breaking it up into tokens that can then be compared (in DefaultSqlScanner) to see
    /// if any match the inputs given.
    /// </summary>
    public abstract class AbstractSqlScanner
    {
        protected static readonly List<SQLInjectionDetailsDTM> EmptyMatches = new List<SQLInjectionDetailsDTM>();

        public List<int> TokenBoundaries;

        protected enum State
        {
            InsideToken,
            InsideNumber,
            ExpectingToken,
            InsideDoublequote,
            InsideSinglequote,
            InsideStringEscapeBlock,
            SkipNextCharacter
        }

        protected abstract bool IsEscapeCharacter(char c);
        protected abstract bool DoesSupportStringEscapeSequences();
        protected abstract bool IsStringEscapeSequenceStart(char c);
        protected abstract bool IsStringEscapeSequenceEnd(char c);
        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();
        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        /// <summary>
        /// Look for the different inputs in the supplied SQL query.
        /// </summary>
        /// <param name="query">supplied SQL query to search</param>
        /// <param name="inputs">user input gathered from the client</param>
        /// <returns>the matches found</returns>
        public List<SQLInjectionDetailsDTM> FindInjections(string query, List<UserInputDTM> inputs)
        {
            if (inputs == null || inputs.Count == 0)
            {
                // The shared static list is returned here, so callers must not add to it.
                return EmptyMatches;
            }
            // A null query throws in FindMatchingInput once there is a non-null input.
            List<SQLInjectionDetailsDTM> matches = new List<SQLInjectionDetailsDTM>();
            for (int i = 0; i < inputs.Count; i++)
            {
                UserInputDTM input = inputs[i];
                if (input == null)
                {
                    continue;
                }
                List<SQLInjectionDetailsDTM> inputMatches = FindMatchingInput(query, input);
                if (inputMatches == null)
                {
                    continue;
                }
                matches.AddRange(inputMatches);
                // An input is marked effective only when at least one occurrence crosses a
                // boundary, because FindMatchingInput returns null rather than an empty list when
                // nothing is found.
                input.Effective = true;
            }
            return matches;
        }

        /// <summary>
        /// Scan the command manually to find the start index for the various tokens/boundaries
        /// </summary>
        /// <param name="query">input SQL query to search for input(s)</param>
        /// <param name="input">matching input</param>
        /// <returns>list of details for matching inputs</returns>
        private List<SQLInjectionDetailsDTM> FindMatchingInput(string query, UserInputDTM input)
        {
            List<SQLInjectionDetailsDTM> matches = null;
            string vector = input.GetVector();
            int fromIndex = 0;
            // The search is case-insensitive to match SQL keywords regardless of case. An empty
            // vector is not searched.
            int index = vector.Length == 0 ? -1 : query.IndexOf(vector, StringComparison.OrdinalIgnoreCase);
            while (index != -1)
            {
                SQLInjectionDetailsDTM details = GetInfo(query, index, input);
                if (details != null)
                {
                    matches = matches ?? new List<SQLInjectionDetailsDTM>();
                    matches.Add(details);
                }
                // Advancing by one instead of by the vector length also finds overlapping
                // occurrences.
                fromIndex = index + 1;
                index = query.IndexOf(vector, fromIndex, StringComparison.OrdinalIgnoreCase);
            }
            return matches;
        }

        private SQLInjectionDetailsDTM GetInfo(string query, int index, UserInputDTM input)
        {
            string matchVector = input.GetVector();
            // scan the query for boundaries
            if (TokenBoundaries == null)
            {
                ScanTokenBoundaries(query);
            }
            int inputBoundaryIndex = 0;
            // TokenBoundaries is sorted ascending, because offsets are only added as i moves
            // forward. inputBoundaryIndex trails as the last boundary at or before the match
            // start, or 0 when none exists.
            for (int i = 0; i < TokenBoundaries.Count; i++)
            {
                int boundary = TokenBoundaries[i];
                // Only the first boundary past the match start is checked. For query "a = 'x' OR
                // 1=1", a match of "x' OR 1=1" at 5 has previous boundary 4 and next boundary 6.
                // Since 6 < 5 + 9, it is reported.
                if (boundary > index) // did we overrun the index?
                {
                    // The limit is the match start plus the vector length.
                    if (boundary < index + matchVector.Length)
                    {
                        // the input crosses a token boundary - return it
                        SQLInjectionDetailsDTM detailsDTM = new SQLInjectionDetailsDTM
                        {
                            Start = index,
                            Input = input,
                            End = index + matchVector.Length,
                            BoundaryOverrunIndex = boundary,
                            InputBoundaryIndex = inputBoundaryIndex,
                            Query = query
                        };
                        return detailsDTM;
                    }
                    else
                    {
                        // this input has no match in the query
                        return null;
                    }
                }
                inputBoundaryIndex = boundary;
            }

            // Reached when no boundary lies beyond the match start, so a match in the last token
            // is never reported.
            return null;
        }

        /// <summary>
        /// scan the query. Add token boundaries at the offsets where tokens
        /// begin and end or quotes begin and end.
        /// </summary>
        public List<string> ScanTokenBoundaries(string query)
        {
            return ScanTokenBoundaries(query, false);
        }

        /// <summary>
        /// Split the query into tokens, optionally collecting the pieces for a debug report
        /// </summary>
        /// <param name="query">SQL query to be split</param>
        /// <param name="debug">whether or not this will be executed for a debug report</param>
        /// <returns>tokens found in the SQL query</returns>
        private List<string> ScanTokenBoundaries(string query, bool debug)
        {
            // Each scan replaces the list, discarding the boundaries from any earlier query.
            TokenBoundaries = new List<int>();

            State state = State.ExpectingToken;
            StringBuilder whole = debug ? new StringBuilder() : null;
            List<string> pieces = debug ? new List<string>() : null;
            for (int i = 0; i < query.Length; i++) // this is the offset
            {
                var c = query[i];
                State original = state; // previous state
                State? nextState = ProcessState(state, c, i, query);
                if (nextState == null)
                {
                    continue;
                }
                // SkipNextCharacter and InsideStringEscapeBlock are never kept as the live state;
                // both are resolved here and the state falls back to the one before this
                // character, so ProcessState never sees them.
                state = (State)nextState;
                // skip over escaped blocks / quotes in quotes
                if (State.SkipNextCharacter.Equals(state))
                {
                    // Consumes the next character without inspecting it, so a doubled quote or an
                    // escaped character cannot close the quoted block. If the skipped character is
                    // past the end, the loop condition ends the scan.
                    i++;
                    state = original; // go back since we skipped it
                }
                if (State.InsideStringEscapeBlock.Equals(state))
                {
                    // Jumps to the character that ends the escape block, and the loop's increment
                    // moves past it. If no end is found the scan resumes just after the start
                    // marker, so the marker alone is skipped.
                    i = FindEscapedStringBoundary(i + 1, query);
                    state = original;
                }
                if (debug)
                {
                    if (!state.Equals(original))
                    {
                        Flush(whole, pieces, c, original);
                    }
                    else
                    {
                        whole.Append(c);
                    }
                }
            }
            if (debug)
            {
                // The trailing newline is appended to the final piece only when the scan ended
                // outside a quote. The piece is added even when it is empty.
                Flush(whole, pieces, '\n', State.ExpectingToken); // flush out the rest
            }
            return pieces;
        }

        private static void Flush(StringBuilder whole, List<string> pieces, char c, State state)
        {
            // A closing quote belongs to the quoted piece that it ends. In any other case the
            // character that caused the state change starts the next piece.
            if (IsQuotedState(state))
            {
                whole.Append(c);
                string quoted = whole.ToString();
                pieces.Add(quoted);
                whole.Length = 0;
                return;
            }
            string piece = whole.ToString();
            pieces.Add(piece);
            whole.Length = 0;
            whole.Append(c);
        }

        protected static bool IsQuotedState(State originalState)
        {
            if (State.InsideDoublequote.Equals(originalState))
            {
                return true;
            }
            return State.InsideSinglequote.Equals(originalState);
        }

        /// <summary>
        /// Handle token state. Add token boundaries at key points.
        /// </summary>
        protected State? ProcessState(State state, char c, int offset, string query)
        {
            switch (state)
            {
                case State.ExpectingToken:
                    return ProcessExpectingToken(c, offset);
                case State.InsideNumber:
                    return ProcessNumber(c, offset);
                case State.InsideToken:
                    return ProcessInsideToken(c, offset);
                case State.InsideDoublequote:
                    return ProcessDoubleQuote(c, offset, query);
                case State.InsideSinglequote:
                    return ProcessSingleQuote(c, offset, query);
                default:
                    // Unexpected states are logged and the character is ignored without changing
                    // state.
                    Logging.LogWarning("Reached strange state at state={0},offset={1}", state, offset);
                    return null;
            }
        }

        /// <summary>
        /// Find the end of an escaped string block.
        /// </summary>
        /// <param name="start">starting index</param>
        /// <param name="query">SQL query to evaluate</param>
        /// <returns>if found, end of the escaped string block, otherwise returns starting index</returns>
        protected internal int FindEscapedStringBoundary(int start, string query)
        {
            for (int i = start; i < query.Length; i++)
            {
                // The first matching end character ends the block. Escape blocks do not nest.
                if (IsStringEscapeSequenceEnd(query[i]))
                {
                    return i;
                }
            }

            // not found - return the original index
            return start;
        }

        // found in a number - eat current num or '.' until whitespace or terminatior
        protected State ProcessNumber(char c, int offset)
        {
            // A number ends on the first character that is not a digit or dot. That character is
            // not reprocessed, so in "1'" the quote opens no quoted block, because the state only
            // becomes ExpectingToken.
            if (char.IsDigit(c) || c == '.')
            {
                return State.InsideNumber;
            }
            // oops we found a non-number. add the boundary and go back to the expecting token state
            TokenBoundaries.Add(offset);
            return State.ExpectingToken;
        }

        // we're inside single quotes  [ 'value' ]
        protected State ProcessSingleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }
            if (IsStringEscapeSequenceStart(c))
            {
                return State.InsideStringEscapeBlock;
            }
            if (c == '\'')
            {
                // detect if this is an escape character (2 consecutive single quotes)
                if (DoesSingleQuoteEscapeInsideSingleQuotes() && IsSingleQuote(query, offset + 1))
                {
                    return State.SkipNextCharacter;
                }
                // else we just found the close of the single quoted block
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
            return State.InsideSinglequote; // all others - swallow
        }

        // we're inside double quotes  [ "value" ]
        protected State ProcessDoubleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }
            if (IsStringEscapeSequenceStart(c))
            {
                return State.InsideStringEscapeBlock;
            }
            if (c == '\"')
            {
                // detect if this is an escape character (2 consecutive doublequotes)
                if (DoesDoubleQuoteEscapeInsideDoubleQuotes() && IsDoubleQuote(query, offset + 1))
                {
                    return State.SkipNextCharacter;
                }
                // else we just found the close of the double quoted block
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
            return State.InsideDoublequote; // all others - swallow
        }

        // looking for a token, a numeric value, and single or double quotes
        protected State ProcessExpectingToken(char c, int offset)
        {
            switch (c)
            {
                case '\'':
                    TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
                default:
                    // char.IsDigit accepts any Unicode decimal digit, not only 0-9.
                    if (char.IsDigit(c))
                    {
                        TokenBoundaries.Add(offset);
                        return State.InsideNumber;
                    }
                    if (char.IsWhiteSpace(c))
                    {
                        return State.ExpectingToken;
                    }
                    // Every other non-whitespace character, including operators, starts a normal
                    // token.
                    TokenBoundaries.Add(offset); // found a normal character
                    return State.InsideToken;
            }
        }

        // no numeral value found
        protected State ProcessInsideToken(char c, int offset)
        {
            switch (c)
            {
                case '\'':
                    TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
                // These operators end a token, but they start no token of their own. The scan then
                // returns to ExpectingToken, where the next character opens a new one.
                case '*':
                case '^':
                case '+':
                case '-':
                case '=':
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
                default:
                    if (char.IsWhiteSpace(c))
                    {
                        TokenBoundaries.Add(offset); // end of the token
                        return State.ExpectingToken;
                    }
                    return State.InsideToken;
            }
        }

        protected internal static bool IsDoubleQuote(string query, int index)
        {
            // An index past either end reports no quote, so a quote at the very end of the query
            // is treated as closing.
            if (index < 0 || index >= query.Length)
            {
                return false;
            }
            return query[index] == '"';
        }

        protected internal static bool IsSingleQuote(string query, int index)
        {
            if (index < 0 || index >= query.Length)
            {
                return false;
            }
            return query[index] == '\'';
        }
    }
}
