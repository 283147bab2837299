/*
 * Detects SQL injection by checking whether a user input found inside a query straddles a lexical
 * token boundary. FindInjections runs Scan for each input. Scan finds every case-insensitive
 * occurrence of the input's vector and passes each one to CheckIfCrossesBoundary, which fills
 * TokenBoundaries through ScanTokenBoundaries when the list is null. The tokenizer is a
 * per-character state machine: ProcessState dispatches to handlers that append offsets to the
 * shared TokenBoundaries list and return the next state, while subclasses supply the dialect rules
 * for escapes and doubled quotes. TokenBoundaries is instance state, so a scanner keeps the
 * boundaries of the last query it tokenized.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    public abstract class AbstractSqlScanner
    {
        /// <summary>
        /// Used only when ProcessState meets a state it has no handler for.
        /// </summary>
        static readonly ILogger Logger = NLogManager.CreateLogger("AbstractSqlScanner");
        /// <summary>
        /// A single shared instance is returned whenever there are no inputs, so callers receive
        /// the same list object each time.
        /// </summary>
        protected static readonly List<SqlInjectionDetailsDTM> EmptyMatches = new List<SqlInjectionDetailsDTM>();
        /// <summary>
        /// All positional values that represent the beginning and end of a token
        /// </summary>
        public List<int> TokenBoundaries;
        /// <summary>
        /// SkipNextCharacter and InsideStringEscapeBlock are signals to the scan loop, which
        /// restores the previous state right after acting on them.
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
        /// Dialect hook: inside a quoted string, a character that makes the following character be
        /// skipped.
        /// </summary>
        protected abstract bool IsEscapeCharacter(char c);

        protected abstract bool DoesSupportStringEscapeSequences();

        /// <summary>
        /// Dialect hook: inside quotes, a character that opens an escape block that runs up to the
        /// character accepted by IsStringEscapeSequenceEnd.
        /// </summary>
        protected abstract bool IsStringEscapeSequenceStart(char c);

        protected abstract bool IsStringEscapeSequenceEnd(char c);

        /// <summary>
        /// Dialect hook: when true, two adjacent single quotes inside a single-quoted string are
        /// read as one literal quote rather than as the closing quote.
        /// </summary>
        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();

        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        public List<SqlInjectionDetailsDTM> FindInjections(string query, List<UserInputDTM> inputs)
        {
            // Null or empty input lists return the shared empty list without touching the query.
            if (inputs == null || inputs.Count < 1)
            {
                return EmptyMatches;
            }
            var allInjectionMatches = new List<SqlInjectionDetailsDTM>();
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                // Null entries in the list are skipped.
                if (input == null) { continue; }
                var scannedMatches = Scan(query, input);
                if (scannedMatches != null)
                {
                    allInjectionMatches.AddRange(scannedMatches);
                    // Scan returns null unless at least one occurrence crossed a boundary, so only
                    // inputs that produced a match are flagged as effective.
                    input.Effective = true;
                }
            }
            return allInjectionMatches;
        }
        
        private List<SqlInjectionDetailsDTM> Scan(string query, UserInputDTM input){
            List<SqlInjectionDetailsDTM> injectionMatches = null;
            string attackString = input.GetVector();
            var startIndex = 0;
            // An empty vector would match at every offset, so it is treated as having no match.
            var matchIndex = attackString.Length == 0 ? -1 : query.IndexOf(attackString, System.StringComparison.OrdinalIgnoreCase);
            while(matchIndex != -1){
                var injection = CheckIfCrossesBoundary(query, matchIndex, input);
                if (injection != null)
                {
                    injectionMatches = injectionMatches ?? new List<SqlInjectionDetailsDTM>();
                    injectionMatches.Add(injection);
                }
                // Advancing by one instead of by the vector length also finds overlapping
                // occurrences: "aa" in "aaa" matches at 0 and at 1.
                startIndex = matchIndex + 1;
                matchIndex = query.IndexOf(attackString, startIndex, System.StringComparison.OrdinalIgnoreCase);
            }
            return injectionMatches;
        }

        private SqlInjectionDetailsDTM CheckIfCrossesBoundary(string query, int index, UserInputDTM input){     
            string attackString = input.GetVector();     
            // Boundaries are computed only when the list is null; after that, the stored list is
            // reused for later matches.
            if(TokenBoundaries == null)
            {
                List<string> tokens = ScanTokenBoundaries(query);
            }

            var currentTokenIndex = 0;
            var currentBoundaryOverrun = 0;
            var prevBoundaryIndex = 0;
            // Boundaries are appended in increasing offset order, so the first boundary past the
            // match start is the only one that needs checking.
            while(currentTokenIndex < TokenBoundaries.Count){
                currentBoundaryOverrun = TokenBoundaries[currentTokenIndex];
                // A boundary equal to the match start does not count; only a boundary strictly
                // inside the matched span does.
                if(currentBoundaryOverrun > index){
                    // Measured from the match start. Example: boundaries 5 and 12, match at 7 of
                    // length 4: 12 is not below 7 + 4 = 11, so nothing is reported.
                    if(currentBoundaryOverrun < index + attackString.Length){
                        // InputBoundaryIndex is the last boundary at or before the match start, or
                        // 0 when the match begins before every boundary.
                        return new SqlInjectionDetailsDTM(query) { 
                            Start = index, 
                            Input = input, 
                            End = index + attackString.Length,
                            BoundaryOverrunIndex = currentBoundaryOverrun,
                            InputBoundaryIndex = prevBoundaryIndex
                        };
                    }
                    return null;
                }
                prevBoundaryIndex = currentBoundaryOverrun;
                currentTokenIndex++;
            }
            return null;
        }

        /// <summary>
        /// Scans the SQL query and collects all token boundaries. A token can have more than one boundary and boundaries are used to see if two
        /// different tokens are connected together.
        /// </summary>
        public List<string> ScanTokenBoundaries(string query)
        {
            // Builds no token strings, so this overload returns null and its useful result is the
            // refreshed TokenBoundaries list.
            return ScanTokenBoundaries(query, false);
        }

        private List<string> ScanTokenBoundaries(string query, bool buildTokens)
        {
            var state = State.ExpectingToken;
            var offset = 0;
            char c;
            State? nextStateMaybe;

            // Each call replaces the list, discarding the boundaries of any earlier query.
            TokenBoundaries = new List<int>();
            var stringBuilder = buildTokens ? new StringBuilder() : null;
            var tokens = buildTokens ? new List<string>() : null;

            while (offset < query.Length)
            {
                c = query[offset];
                var previousState = state;
                nextStateMaybe = ProcessState(state, c, offset, query);
                // A null result, as from the default case of ProcessState, leaves the state
                // unchanged.
                if (nextStateMaybe.HasValue)
                {
                    var newState = nextStateMaybe.Value;
                    state = newState;
                    if (State.SkipNextCharacter.Equals(newState))
                    {
                        // Together with the increment at the end of the loop, this skips one
                        // character, such as the character after an escape or the second of a
                        // doubled quote.
                        offset++;
                        state = previousState;
                    }
                    else if (State.InsideStringEscapeBlock.Equals(newState)){
                        // Jumps to the closing escape character; the loop increment then moves
                        // past it. If none is found, the start offset is returned, so only the
                        // opening character is skipped.
                        offset = FindEscapedStringBoundary(offset + 1, query);
                        state = previousState;
                    }

                    // Tokens are only collected on request; boundary detection alone is enough to raise SQL injection warnings
                    // when vulnerable parameters cross a token boundary
                    if (buildTokens)
                    {
                        // Characters that keep the state are added to the current token, and a
                        // state change flushes it.
                        if (state.Equals(previousState))
                        {
                            stringBuilder.Append(c);
                        }
                        else
                        {
                            ProcessStateChange(stringBuilder, tokens, c, previousState);
                        }
                    }
                }
                offset++;
            }
            // if we finished parsing the query and don't have new uncommited state
            if (buildTokens)
            {
                // we need to close it
                ProcessStateChange(stringBuilder, tokens, '\n', State.ExpectingToken);
            }
            return tokens;
        }

        /// <summary>
        /// For a quoted state, the closing quote belongs to the finished token. Otherwise the
        /// character that caused the change starts the next token. Example: in `ab 'x'`, the space
        /// flushes "ab" and starts the builder with " ".
        /// </summary>
        private static void ProcessStateChange(StringBuilder tokenBuilder, List<string> tokens, char lastTokenChar, State originalState)
        {
            var currentToken = "";
            var isQuotedState = IsQuotedState(originalState);
            if (isQuotedState)
            {
                tokenBuilder.Append(lastTokenChar);
            }

            currentToken = tokenBuilder.ToString();
            tokens.Add(currentToken);
            tokenBuilder.Length = 0;

            if (!isQuotedState)
            {
                tokenBuilder.Append(lastTokenChar);
            }
        }

        protected static bool IsQuotedState(State originalState)
        {
            return State.InsideSinglequote.Equals(originalState) || State.InsideDoublequote.Equals(originalState);
        }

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
                    Logger.Warn("Reached strange state at state={0},offset={1}", state, offset);
                    return null;
            }
        }

        protected internal int FindEscapedStringBoundary(int start, string query){
            var offset = start;
            while(offset < query.Length)
            {
                if (IsStringEscapeSequenceEnd(query[offset])){
                    return offset;
                }
                offset++;
            }
            // When no end character exists before the end of the query, the start offset is
            // returned unchanged.
            return start;
        }
       

        protected State ProcessNumber(char c, int offset)
        {
            // Digits and dots keep a number going, so "1.5.2" is read as one number.
            if (char.IsDigit(c) || c == '.')
            {
                return State.InsideNumber;
            }
            // The character that ends the number is handled here and is not passed on to
            // ProcessExpectingToken, so it cannot open a quote or a token.
            TokenBoundaries.Add(offset);
            return State.ExpectingToken;
        }

        protected State ProcessSingleQuote(char c, int offset, string query)
        {
            // The escape check runs before the quote check, so an escaped quote never closes the
            // string.
            if (IsEscapeCharacter(c)){
                return State.SkipNextCharacter;
            }

            if (IsStringEscapeSequenceStart(c)){
                return State.InsideStringEscapeBlock;
            }

            if ('\'' == c)
            {
                // Example for `'it''s'` in a dialect that doubles quotes: at the first quote of
                // the pair the next character is also a quote, so the second is skipped and the
                // string continues.
                if (!DoesSingleQuoteEscapeInsideSingleQuotes() || !IsSingleQuote(query, offset + 1)){
                    // We are done with this quoted string block.
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
                }
                else
                {
                    // We hit a double escape and we can't handle them in this mode, so skip the second one and continue on.
                    return State.SkipNextCharacter;
                }
            }
            return State.InsideSinglequote;
        }

        protected State ProcessDoubleQuote(char c, int offset, string query)
        {
            if (IsEscapeCharacter(c)){
                return State.SkipNextCharacter;
            }
            if (IsStringEscapeSequenceStart(c)){
                return State.InsideStringEscapeBlock;
            }

            if ('"' == c)
            {
                if (!DoesDoubleQuoteEscapeInsideDoubleQuotes()|| !IsDoubleQuote(query, offset + 1))
                {
                    // We are done with this quoted string block.
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
                }
                else
                {
                    // We hit a double escape and we can't handle them in this mode, so skip the second one and continue on.
                    return State.SkipNextCharacter;
                }
            }
            return State.InsideDoublequote;
        }

        protected State ProcessExpectingToken(char c, int offset)
        {
            // Every token start is recorded: quote, number or any other non-whitespace character.
            // Whitespace between tokens adds nothing.
            switch (c)
            {
                case '\'':
                    TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
            }

            if (char.IsDigit(c))
            {
                TokenBoundaries.Add(offset);
                return State.InsideNumber;
            }

            if (!char.IsWhiteSpace(c))
            {
                TokenBoundaries.Add(offset);
                return State.InsideToken;
            }
            return State.ExpectingToken;
        }

        protected State ProcessInsideToken(char c, int offset)
        {
            // An operator ends a token and its own offset becomes the boundary. Example "a=1":
            // boundaries 0 ('a'), 1 ('='), 2 ('1').
            switch (c)
            {
                case '\'':
                    TokenBoundaries.Add(offset);
                    return State.InsideSinglequote;
                case '"':
                    TokenBoundaries.Add(offset);
                    return State.InsideDoublequote;
                case '=':
                case '+':
                case '-':
                case '*':
                case '^':
                    TokenBoundaries.Add(offset);
                    return State.ExpectingToken;
            }
            if (char.IsWhiteSpace(c))
            {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
            return State.InsideToken;
        }

        protected internal static bool IsDoubleQuote(string query, int index)
        {
            // Out-of-range indexes return false, so a quote at the very end of the query always
            // closes the string.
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
