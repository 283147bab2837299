/*
 * Detects SQL injection by checking whether user input that appears verbatim in a query spans a
 * token boundary of that query. FindInjections calls Scan for each input. Scan finds every
 * case-insensitive occurrence of the input's vector, and CheckIfCrossesBoundary tests each one
 * against TokenBoundaries. The boundaries come from a character state machine in
 * ScanTokenBoundaries. It dispatches through ProcessState to per-state handlers, which append
 * offsets as tokens open and close. Subclasses supply the dialect rules for escape characters,
 * doubled quotes and escape blocks. TokenBoundaries is computed on first need and then reused, so
 * an instance describes the first query it scanned unless ScanTokenBoundaries is called again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public abstract class AbstractSqlScanner
    {
        /// <summary>
        /// Static and shared by every scanner, and returned from FindInjections when there are no
        /// inputs, so callers must not add to the returned list.
        /// </summary>
        protected static readonly List<SQLInjectionDetailsDTM> EmptyMatches = new List<SQLInjectionDetailsDTM>();

        /// <summary>
        /// SkipNextCharacter and InsideStringEscapeBlock are never kept between characters:
        /// ScanTokenBoundaries acts on them at once and restores the state that was current before
        /// the character.
        /// </summary>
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

        /// <summary>
        /// Ascending character offsets where tokens start or end, with at most one offset added per
        /// character. It stays null until the first boundary check or a ScanTokenBoundaries call.
        /// </summary>
        public List<int> TokenBoundaries;

        /// <summary>
        /// When this returns true for a character inside quotes, the quote handlers skip the next
        /// character, so an escaped quote does not close the string.
        /// </summary>
        protected abstract bool IsEscapeCharacter(char c);

        protected abstract bool DoesSupportStringEscapeSequences();

        /// <summary>
        /// Start and end markers of an escape block inside quotes. The scanner jumps from the start
        /// marker to the first end marker that follows, recording no boundaries in between.
        /// </summary>
        protected abstract bool IsStringEscapeSequenceStart(char c);

        protected abstract bool IsStringEscapeSequenceEnd(char c);

        /// <summary>
        /// When true, two single quotes in a row inside a single-quoted string are read as one
        /// literal quote, not as the string's end.
        /// </summary>
        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();

        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        /// <summary>
        /// Runs Scan for each non-null input and concatenates the results. An input is flagged
        /// Effective only if at least one of its occurrences crossed a boundary, because Scan
        /// returns null otherwise.
        /// </summary>
        public List<SQLInjectionDetailsDTM> FindInjections(string query, List<UserInputDTM> inputs)
        {
            if (inputs == null || inputs.Count == 0)
                return EmptyMatches;

            var matches = new List<SQLInjectionDetailsDTM>();
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input == null)
                    continue;

                var injections = Scan(query, input);
                if (injections == null)
                    continue;

                matches.AddRange(injections);
                input.Effective = true;
            }
            return matches;
        }

        /// <summary>
        /// Restarts the search one character after each match, so overlapping occurrences are also
        /// tested. For example, vector aa in aaa is checked at offsets 0 and 1. Returns null rather
        /// than an empty list when nothing crosses a boundary.
        /// </summary>
        private List<SQLInjectionDetailsDTM> Scan(string query, UserInputDTM input)
        {
            List<SQLInjectionDetailsDTM> inputs = null;
            var inputIndex = 0;
            var vector = input.GetVector();
            // string.IndexOf with an empty value matches at every position, so an empty vector is
            // treated as never found.
            var matchIndex = vector.Length == 0 ? -1 : query.IndexOf(vector, System.StringComparison.OrdinalIgnoreCase);
            while (matchIndex != -1)
            {
                var injection = CheckIfCrossesBoundary(query, matchIndex, input);
                if (injection != null)
                {
                    inputs = inputs ?? new List<SQLInjectionDetailsDTM>();
                    inputs.Add(injection);
                }
                inputIndex = matchIndex + 1;
                matchIndex = query.IndexOf(vector, inputIndex, System.StringComparison.OrdinalIgnoreCase);
            }
            return inputs;
        }

        /// <summary>
        /// Finds the first boundary after the match start. The match counts as an injection when
        /// that boundary falls before the match start plus the input length. For example, with
        /// boundaries [0,7,9], a match at 7 and a length of 5 gives 9 &lt; 7+5, which is reported.
        /// </summary>
        private SQLInjectionDetailsDTM CheckIfCrossesBoundary(string query, int index, UserInputDTM input)
        {
            var vector = input.GetVector();
            // Boundaries are computed on the first match and then reused for every later match of
            // any input.
            if (TokenBoundaries == null)
                ScanTokenBoundaries(query);

            // Holds the last boundary at or before the match start, which is reported as
            // InputBoundaryIndex.
            var previousBoundary = 0;
            for (var i = 0; i < TokenBoundaries.Count; i++)
            {
                var boundary = TokenBoundaries[i];
                if (boundary > index)
                {
                    // A boundary exactly at the match end is allowed. Input that fills one token,
                    // such as a match at 7 of length 2 with the next boundary at 9, gives 9 < 9 as
                    // false and is not reported.
                    if (boundary < (index + vector.Length))
                    {
                        return new SQLInjectionDetailsDTM
                        {
                            Start = index,
                            Input = input,
                            End = index + vector.Length,
                            BoundaryOverrunIndex = boundary,
                            InputBoundaryIndex = previousBoundary,
                            Query = query,
                        };
                    }
                    else
                    {
                        // Doesn't cross a boundary
                        return null;
                    }
                }

                previousBoundary = boundary;
            }

            // No boundary lies after the match start, so the match stays inside the query's last
            // open token.
            return null;
        }

        /// <summary>
        /// Recomputes TokenBoundaries for the given query. The returned list is null because token
        /// text is not built in this mode.
        /// </summary>
        public List<string> ScanTokenBoundaries(string query) =>
            ScanTokenBoundaries(query, false);

        /// <summary>
        /// Makes a single pass that feeds each character and the current state to ProcessState,
        /// while the handlers record boundary offsets. When buildTokens is true, it also gathers
        /// token text and closes a token on each state change.
        /// </summary>
        private List<string> ScanTokenBoundaries(string query, bool buildTokens)
        {
            TokenBoundaries = new List<int>();
            var state = State.ExpectingToken;

            var tokenBuilder = buildTokens ? new StringBuilder() : null;
            var tokens = buildTokens ? new List<string>() : null;

            State originalState = State.ExpectingToken;
            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                // Remembers the state from before this character, so the two pseudo-states can be
                // undone after they are handled.
                originalState = state;
                var nextState = ProcessState(state, c, i, query);
                if (nextState.HasValue)
                {
                    state = nextState.Value;
                    if (State.SkipNextCharacter.Equals(state))
                    {
                        // This increment plus the loop's own skips exactly one character. For
                        // example, with a backslash escape, in 'a\'b' the quote at offset 3 is
                        // skipped and the string closes at offset 5, giving boundaries 0 and 5.
                        i++;
                        state = originalState;
                    }
                    else if (State.InsideStringEscapeBlock.Equals(state))
                    {
                        // FindEscapedStringBoundary returns the end marker's offset, and the loop
                        // increment then resumes just after it.
                        i = FindEscapedStringBoundary(i + 1, query);
                        state = originalState;
                    }

                    // When only boundaries are wanted, the token text handling below is skipped.
                    if (!buildTokens)
                        continue;

                    if (!state.Equals(originalState))
                    {
                        ProcessStateChange(tokenBuilder, tokens, c, originalState);
                    }
                    else
                    {
                        tokenBuilder.Append(c);
                    }
                }
            }

            // Closes the final token. The newline passed as the closing character starts builder
            // content that is never read.
            if (buildTokens)
                ProcessStateChange(tokenBuilder, tokens, '\n', State.ExpectingToken);

            return tokens;
        }

        /// <summary>
        /// Moves the builder's text into tokens as one finished token. When leaving a quoted state,
        /// the closing quote belongs to the string, so it is appended first. Otherwise, the
        /// character that changed the state becomes the start of the next token.
        /// </summary>
        private static void ProcessStateChange(StringBuilder tokenBuilder, List<string> tokens, char lastTokenChar,
            State originalState)
        {
            if (IsQuotedState(originalState))
            {
                tokenBuilder.Append(lastTokenChar);
                string token = tokenBuilder.ToString();
                tokens.Add(token);
                tokenBuilder.Length = 0; // DONT CREATE A NEW ONE OR YOULL CHANGE THE REFERENCE.
                return;
            }


            string newToken = tokenBuilder.ToString();
            tokens.Add(newToken);
            tokenBuilder.Length = 0; // DONT CREATE A NEW ONE OR YOULL CHANGE THE REFERENCE.
            tokenBuilder.Append(lastTokenChar);
        }

        protected static bool IsQuotedState(State originalState) =>
            State.InsideDoublequote.Equals(originalState) || State.InsideSinglequote.Equals(originalState);

        /// <summary>
        /// The two pseudo-states have no handler here. For them, a warning is logged and null is
        /// returned, which ScanTokenBoundaries treats as no change.
        /// </summary>
        protected State? ProcessState(State state, char c, int offset, string query)
        {
            State? nextState = null;
            switch (state)
            {
                case State.ExpectingToken:
                    nextState = ProcessExpectingToken(c, offset);
                    break;
                case State.InsideNumber:
                    nextState = ProcessNumber(c, offset);
                    break;
                case State.InsideToken:
                    nextState = ProcessInsideToken(c, offset);
                    break;
                case State.InsideDoublequote:
                    nextState = ProcessDoubleQuote(c, offset, query);
                    break;
                case State.InsideSinglequote:
                    nextState = ProcessSingleQuote(c, offset, query);
                    break;
                default:
                    Logging.LogWarning("Reached strange state at state={0},offset={1}", state, offset);
                    break;
            }
            return nextState;
        }

        /// <summary>
        /// Returns the offset of the first end marker at or after start, or start itself when there
        /// is none.
        /// </summary>
        protected internal int FindEscapedStringBoundary(int start, string query)
        {
            // string escape sequences are quoting sequences that can contain quotes within
            // they can connect multiple tokens so there cannot be an injection inside of
            // string escape sequences. MySQL supports this. ANSI as well, maybe also PG, 
            // implementations, the end sequence is the same as the start sequence.
            for (int i = start; i < query.Length; i++)
            {
                if (IsStringEscapeSequenceEnd(query[i]))
                {
                    return i;
                }
            }
            return start;
        }

        /// <summary>
        /// Digits and dots continue a number. Any other character ends it with a boundary at that
        /// character and is consumed without opening a token. For example, 12+3 gives boundaries 0,
        /// 2 and 3.
        /// </summary>
        protected State ProcessNumber(char c, int offset)
        {
            if (char.IsDigit(c) || c == '.')
            {
                return State.InsideNumber;
            }
            else
            {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
        }

        /// <summary>
        /// The escape check comes before the quote check, so an escaped quote never closes the
        /// string. For example, 'abc' gives boundaries 0 and 4: input abc found at 1 ends exactly
        /// at 4 and is not reported, while abc' found at 1 ends at 5, crosses 4 and is reported.
        /// </summary>
        protected State ProcessSingleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }
            else if (IsStringEscapeSequenceStart(c))
            {
                return State.InsideStringEscapeBlock;
            }
            else if (c == '\'')
            {
                // Doubled quotes are skipped as one literal quote, so the string continues.
                if (DoesSingleQuoteEscapeInsideSingleQuotes() && IsSingleQuote(query, offset + 1))
                {
                    return State.SkipNextCharacter;
                }
                else
                {
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
                }
            }
            else
            {
                return State.InsideSinglequote;
            }
        }

        /// <summary>
        /// Mirrors ProcessSingleQuote for double quotes. A doubled double quote is skipped only
        /// when the dialect enables it.
        /// </summary>
        protected State ProcessDoubleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }
            else if (IsStringEscapeSequenceStart(c))
            {
                return State.InsideStringEscapeBlock;
            }
            else if (c == '\"')
            {
                if (DoesDoubleQuoteEscapeInsideDoubleQuotes() && IsDoubleQuote(query, offset + 1))
                {
                    return State.SkipNextCharacter;
                }
                else
                {
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
                }
            }
            else
            {
                return State.InsideDoublequote;
            }
        }

        /// <summary>
        /// Between tokens, whitespace is skipped. Any other character records its offset as a token
        /// start, and the next state depends on its kind, tested in this order: quotes, then
        /// digits, then anything else.
        /// </summary>
        protected State ProcessExpectingToken(char c, int offset)
        {
            if (c == '\'')
            {
                TokenBoundaries.Add(offset);
                return State.InsideSinglequote;
            }
            else if (c == '\"')
            {
                TokenBoundaries.Add(offset);
                return State.InsideDoublequote;
            }
            else if (char.IsDigit(c))
            {
                TokenBoundaries.Add(offset);
                return State.InsideNumber;
            }
            else if (!char.IsWhiteSpace(c))
            {
                TokenBoundaries.Add(offset);
                return State.InsideToken;
            }
            else
            {
                return State.ExpectingToken;
            }
        }

        /// <summary>
        /// A word ends at whitespace or at one of + = * ^ -, and that offset is recorded. A quote
        /// records a boundary and opens a string directly. Other punctuation stays inside the word,
        /// so a,b forms one token with no boundary between a and b.
        /// </summary>
        protected State ProcessInsideToken(char c, int offset)
        {
            if (c == '\'')
            {
                TokenBoundaries.Add(offset);
                return State.InsideSinglequote;
            }
            else if (c == '\"')
            {
                TokenBoundaries.Add(offset);
                return State.InsideDoublequote;
            }
            else if (c == '+' || c == '=' || c == '*' || c == '^' || c == '-')
            {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
            else if (char.IsWhiteSpace(c))
            {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
            return State.InsideToken;
        }

        protected internal static bool IsDoubleQuote(string query, int index)
        {
            return index >= 0 && index < query.Length && query[index] == '"';
        }

        /// <summary>
        /// Returns false past the end of the query, so a quote that is the query's last character
        /// is read as closing the string.
        /// </summary>
        protected internal static bool IsSingleQuote(string query, int index)
        {
            return index >= 0 && index < query.Length && query[index] == '\'';
        }
    }
}
