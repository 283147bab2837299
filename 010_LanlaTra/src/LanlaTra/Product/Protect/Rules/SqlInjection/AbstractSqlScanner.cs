/*
 * Finds places in a SQL query where the text of a user input spans more than one lexical token,
 * and reports them as possible injections. FindInjections walks each input, Scan finds every
 * case-insensitive occurrence of the input's vector in the query, and CheckIfCrossesBoundary
 * compares each occurrence with token start and end offsets. Those offsets come from a
 * character-by-character state machine in ScanTokenBoundaries, whose per-state handlers append to
 * the shared TokenBoundaries list. Subclasses set the escape and quoting rules through the
 * abstract predicates. Boundaries are computed on the first occurrence check and kept in the
 * instance field, so later checks reuse them until ScanTokenBoundaries runs again.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using NLog;
using System.Collections.Generic;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public abstract class AbstractSqlScanner
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AbstractSqlScanner");

        /// <summary>
        /// States of the tokenizer. SkipNextCharacter is never stored as the current state; it
        /// tells ScanTokenBoundaries to jump over the following character and keep the state it was
        /// in.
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
        /// Shared instance returned when there are no inputs, so that path allocates nothing;
        /// callers get the same list object each time.
        /// </summary>
        protected static readonly List<SqlInjectionDetailsDTM> EmptyMatches = new List<SqlInjectionDetailsDTM>();

        /// <summary>
        /// Character offsets where tokens start or end. They are in ascending order because every
        /// handler appends the offset currently being scanned, and CheckIfCrossesBoundary relies on
        /// that order to stop at the first boundary past a match.
        /// </summary>
        public List<int> TokenBoundaries;

        /// <summary>
        /// Returns the crossing matches for every non-null input. An input is flagged Effective
        /// only when at least one of its occurrences crosses a boundary, because Scan returns null
        /// otherwise.
        /// </summary>
        public List<SqlInjectionDetailsDTM> FindInjections(string query, List<UserInputDTM> inputs)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            List<SqlInjectionDetailsDTM> foundInjections = new List<SqlInjectionDetailsDTM>();
            // If they used two of the same input, we want to catch them both. So we check each link individually:
            for (int i = 0; i < inputs.Count; i++)
            {
                UserInputDTM input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                List<SqlInjectionDetailsDTM> injections = Scan(query, input);
                if (injections == null)
                {
                    continue;
                }

                foundInjections.AddRange(injections);
                input.Effective = true;
            }

            return foundInjections;
        }

        /// <summary>
        /// An empty vector skips the search and yields null. Searching resumes one character after
        /// each hit, so overlapping occurrences are all checked: vector "aa" in "aaa" is found at 0
        /// and at 1.
        /// </summary>
        private List<SqlInjectionDetailsDTM> Scan(string query, UserInputDTM input)
        {
            string value = input.GetVector();
            List<SqlInjectionDetailsDTM> match = null;
            int firstEqual = value.Length == 0 ? -1 : query.IndexOf(value, System.StringComparison.OrdinalIgnoreCase);
            int nextEqual = firstEqual;
            while (nextEqual != -1)
            {
                SqlInjectionDetailsDTM scanResult = CheckIfCrossesBoundary(query, nextEqual, input);
                if (scanResult != null)
                {
                    if (match == null)
                    {
                        match = new List<SqlInjectionDetailsDTM>();
                    }
                    match.Add(scanResult);
                }
                int start = nextEqual + 1;
                nextEqual = query.IndexOf(value, start, System.StringComparison.OrdinalIgnoreCase);
            }

            return match;
        }

        private SqlInjectionDetailsDTM CheckIfCrossesBoundary(string query, int index, UserInputDTM input)
        {
            string vector = input.GetVector();

            // Boundaries are derived from this query only when none are held; otherwise the
            // existing list is used as is.
            if (TokenBoundaries == null)
            {
                ScanTokenBoundaries(query);
            }

            // The first boundary past the match start is reported when it falls before the match
            // start plus the input's length. For example, with boundaries [0,4,10], input length 5
            // at index 2: 4 > 2, and 4 < 2 + 5, so it is reported.
            int boundaryStart = 0;
            int boundaryEnd, current = 0;

            while (current < TokenBoundaries.Count)
            {
                boundaryEnd = TokenBoundaries[current];
                if (boundaryEnd > index)
                {
                    if (boundaryEnd >= (index + vector.Length))
                    {
                        // Field IS string-continuous
                        return null;
                    }

                    // We don't want to do start and end index checks. The original inputs just need to cross the boundary to be a token. Do not move this to more generic scoring
                    return new SqlInjectionDetailsDTM(query)
                    {
                        Start = index,
                        Input = input,
                        End = (index + vector.Length),
                        BoundaryOverrunIndex = boundaryEnd,
                        InputBoundaryIndex = boundaryStart
                    };
                }

                // Increment to the next boundary
                boundaryStart = boundaryEnd;
                current++;
            }

            // No boundary lies after the match start, so the match runs inside the last token and
            // is not reported.
            return null;
        }

        /// <summary>
        /// Records boundaries only; it returns null because no token strings are built.
        /// </summary>
        public List<string> ScanTokenBoundaries(string query)
        {
            return ScanTokenBoundaries(query, false);
        }

        private List<string> ScanTokenBoundaries(string query, bool buildTokens)
        {
            // Resetting the list here makes each call replace the boundaries of any query scanned
            // before.
            TokenBoundaries = new List<int>();
            StringBuilder tokenBuilder = buildTokens ? new StringBuilder() : null;
            List<string> tokens = buildTokens ? new List<string>() : null;

            State state = State.ExpectingToken;
            // Example, assuming none of these characters is an escape character or escape-sequence
            // start: "id='x' OR 1" yields [0,2,3,5,7,9,10]. Whitespace after a closing quote adds
            // no boundary, but whitespace ending a word does. Input "x' OR 1" found at 4 ends at
            // 11, and the first boundary past 4 is 5, so it crosses.
            for (int i = 0; i < query.Length; i++)
            {
                char currentChar = query[i];

                State? nextState = ProcessState(state, currentChar, i, query);
                // Null comes only from an unrecognized state; the character is passed over and the
                // state kept.
                if (!nextState.HasValue)
                {
                    continue;
                }

                State newState = nextState.Value;
                // Advancing i passes over the escaped character, so it is neither examined nor
                // appended to a token, and the machine stays in its state.
                if (newState == State.SkipNextCharacter)
                {
                    i++;
                    newState = state;
                }

                if (buildTokens)
                {
                    // A change of state closes the current token; ProcessStateChange decides which
                    // token the character at the change belongs to.
                    if (newState != state)
                    {
                        ProcessStateChange(tokenBuilder, tokens, currentChar, state);
                    }
                    else
                    {
                        tokenBuilder.Append(currentChar);
                    }
                }

                state = newState;
            }

            if (buildTokens)
            {
                // A final synthetic state change emits whatever token is still being built; the
                // newline it leaves in the builder is discarded.
                ProcessStateChange(tokenBuilder, tokens, '\n', State.ExpectingToken);
            }

            return tokens;
        }

        /// <summary>
        /// Leaving a quoted state keeps the closing character in the finished token, so a string
        /// token holds both of its quotes. Any other change emits the text built so far and starts
        /// the next token with the changing character.
        /// </summary>
        private static void ProcessStateChange(StringBuilder tokenBuilder, List<string> tokens,
                                               char lastTokenChar, State originalState)
        {
            bool isQuotedState = IsQuotedState(originalState);
            if (isQuotedState)
            {
                tokenBuilder.Append(lastTokenChar);
                string token = tokenBuilder.ToString();
                tokens.Add(token);
                tokenBuilder.Length = 0;
            }
            else
            {
                string token = tokenBuilder.ToString();
                tokens.Add(token);
                tokenBuilder.Length = 0;
                tokenBuilder.Append(lastTokenChar);
            }
        }

        /// <summary>
        /// Escape-sequence blocks count as quoted, so their ending character also stays with the
        /// token.
        /// </summary>
        protected static bool IsQuotedState(State originalState)
        {
            return originalState == State.InsideSinglequote || originalState == State.InsideDoublequote
                    || originalState == State.InsideStringEscapeBlock;
        }

        /// <summary>
        /// Handlers record boundaries into TokenBoundaries as a side effect, so that list must
        /// exist before this is called.
        /// </summary>
        protected State? ProcessState(State state, char c, int offset, string query)
        {
            switch (state)
            {
                case State.ExpectingToken:
                    return ProcessExpectingToken(c, offset, query);
                case State.InsideNumber:
                    return ProcessNumber(c, offset);
                case State.InsideToken:
                    return ProcessInsideToken(c, offset);
                case State.InsideDoublequote:
                    return ProcessDoubleQuote(c, offset, query);
                case State.InsideSinglequote:
                    return ProcessSingleQuote(c, offset, query);
                case State.InsideStringEscapeBlock:
                    return ProcessEscapeBlock(c, offset, query);
                default:
                    Logger.Warn("Reached strange state at state={0},offset={1}", state, offset);
                    return null;
            }
        }

        /// <summary>
        /// Reports whether an escape-sequence end character appears anywhere from start onward,
        /// including the start position itself. This keeps an opening character with no matching
        /// end from being treated as a block.
        /// </summary>
        protected internal bool FindEscapedStringBoundary(int start, string query)
        {
            for (int j = start; j < query.Length; j++)
            {
                if (IsStringEscapeSequenceEnd(query[j]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The predicates below are the dialect hooks that subclasses supply; the tokenizer
        /// consults them for escape characters, escape-sequence blocks and doubled quotes.
        /// </summary>
        protected abstract bool IsEscapeCharacter(char c);

        protected abstract bool DoesSupportStringEscapeSequences();

        protected abstract bool IsStringEscapeSequenceStart(char c);

        protected abstract bool IsStringEscapeSequenceEnd(char c);

        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();

        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        /// <summary>
        /// Digits and dots extend a number. Any other character records a boundary at its own
        /// offset and moves to ExpectingToken without being examined itself, so in "1'" the quote
        /// does not open a string.
        /// </summary>
        protected State ProcessNumber(char c, int offset)
        {
            if (char.IsDigit(c) || (c == '.'))
            {
                return State.InsideNumber;
            }

            TokenBoundaries.Add(offset);

            return State.ExpectingToken;
        }

        /// <summary>
        /// An escape character skips the next one. A closing quote followed by another quote is a
        /// doubled quote when the dialect allows it: in 'it''s' the first quote of the pair skips
        /// the second and the string goes on. Otherwise the closing quote's offset is a boundary.
        /// </summary>
        protected State ProcessSingleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }

            if ((c == '\''))
            {
                if (DoesSingleQuoteEscapeInsideSingleQuotes())
                {
                    if (IsSingleQuote(query, offset + 1))
                    {
                        return State.SkipNextCharacter;
                    }
                }

                TokenBoundaries.Add(offset);

                return State.ExpectingToken;
            }

            return State.InsideSinglequote;
        }

        /// <summary>
        /// Same rules as for single quotes, using double quotes and the dialect's
        /// doubled-double-quote setting.
        /// </summary>
        protected State ProcessDoubleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }


            if ((c == '\"'))
            {
                if (DoesDoubleQuoteEscapeInsideDoubleQuotes())
                {
                    if (IsDoubleQuote(query, offset + 1))
                    {
                        return State.SkipNextCharacter;
                    }
                }

                TokenBoundaries.Add(offset);

                return State.ExpectingToken;
            }

            return State.InsideDoublequote;
        }

        /// <summary>
        /// Only the end character leaves the block. It moves to InsideToken without recording a
        /// boundary, so the block and the text after it, up to whitespace or an operator, form one
        /// token.
        /// </summary>
        protected State ProcessEscapeBlock(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c))
            {
                return State.SkipNextCharacter;
            }

            if (IsStringEscapeSequenceEnd(c))
            {
                return State.InsideToken;
            }
            else
            {
                return State.InsideStringEscapeBlock;
            }
        }

        /// <summary>
        /// Whitespace between tokens records nothing. A possible escape-sequence start opens a
        /// block only when an end character exists from its position on; otherwise it falls through
        /// to the digit, whitespace and ordinary-token checks.
        /// </summary>
        protected State ProcessExpectingToken(char c, int offset, string query)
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

                    if (IsStringEscapeSequenceStart(c))
                    {
                        if (FindEscapedStringBoundary(offset, query))
                        {
                            TokenBoundaries.Add(offset);
                            return State.InsideStringEscapeBlock;
                        }
                    }

                    if (char.IsDigit(c))
                    {
                        TokenBoundaries.Add(offset);
                        return State.InsideNumber;
                    }
                    if (char.IsWhiteSpace(c))
                    {
                        return State.ExpectingToken;
                    }
                    TokenBoundaries.Add(offset);
                    break;
            }
            return State.InsideToken;
        }

        /// <summary>
        /// Quotes, whitespace and the listed operators end the current word at their own offset.
        /// Other punctuation, such as commas, stays inside the token unless a subclass treats it as
        /// an escape-sequence start, which opens a block here without recording a boundary.
        /// Example: "a=1" gives [0,1,2], with '=' marking 1 and the digit after it opening a number
        /// at 2.
        /// </summary>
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
                    if (IsStringEscapeSequenceStart(c))
                    {
                        return State.InsideStringEscapeBlock;
                    }
                    switch (c)
                    {
                        case '-':
                        case '+':
                        case '*':
                        case '^':
                        case '=':
                            TokenBoundaries.Add(offset);
                            return State.ExpectingToken;
                    }
                    if (char.IsWhiteSpace(c))
                    {
                        TokenBoundaries.Add(offset);
                        return State.ExpectingToken;
                    }
                    break;
            }
            return State.InsideToken;
        }

        /// <summary>
        /// Bounds-checked lookahead: an index past the end reads as not a quote, so a closing quote
        /// on the last character ends the string normally.
        /// </summary>
        protected internal static bool IsDoubleQuote(string query, int index)
        {
            if (index < 0 || index >= query.Length)
            {
                return false;
            }
            return query[index] == '\"';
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
