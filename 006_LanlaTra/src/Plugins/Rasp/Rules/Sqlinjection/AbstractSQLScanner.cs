using System;
using System.Collections.Generic;
using System.Text;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    /// <summary>
    /// Base tokenizer shared by the dialect scanners. Subclasses only answer the quoting and escape
    /// questions below; the state machine and the boundary check live here.
    /// </summary>
    public abstract class AbstractSQLScanner {


        protected enum State { InsideToken, InsideNumber, ExpectingToken, InsideDoublequote, InsideSinglequote, InsideStringEscapeBlock, SkipNextCharacter };
        protected static readonly List<SQLInjectionDetailsDTM> EmptyMatches = new List<SQLInjectionDetailsDTM>();
        /// <summary>
        /// Character offsets where each token starts or ends, in ascending order. Built lazily on
        /// the first boundary check and then reused, so one scanner instance must see only one
        /// query.
        /// </summary>
        public List<int> TokenBoundaries;


        /// <summary>
        /// Checks if a char is an escape character or not
        /// </summary>
        /// <param name="c"></param>
        /// <returns>true if it's an escape char, false otherwise</returns>
        protected abstract bool IsEscapeCharacter(char c);

        /// <summary>
        /// Checks if a DBMS supports string escape sequences
        /// </summary>
        protected abstract bool DoesSupportStringEscapeSequences();

        protected abstract bool IsStringEscapeSequenceStart(char c);

        protected abstract bool IsStringEscapeSequenceEnd(char c);

        /// <summary>
        /// Checks if single quotes are escaped inside of a single quote string
        /// an example of this is PostgreSQL where 'that''s true' is a valid escaping
        /// of the single quote in "that's"
        /// </summary>
        /// <returns>true if single quotes are escaped inside single quotes</returns>
        protected abstract bool DoesSingleQuoteEscapeInsideSingleQuotes();

        /// <summary>
        /// Checks if double quotes are escaped inside of a double quote string
        /// an example of this is MySQL where "that""s true" is a valid escaping
        /// of the double quote in "that"s"
        /// </summary>
        /// <returns>true if double quotes are escaped inside double quotes</returns>
        protected abstract bool DoesDoubleQuoteEscapeInsideDoubleQuotes();

        /// <summary>
        /// Finds all injections that the inputs give on the query
        /// </summary>
        /// <param name="query">query string</param>
        /// <param name="inputs">list of UserInputDTM which contain user data</param>
        /// <returns></returns>
        public List<SQLInjectionDetailsDTM> FindInjections(
            string query, List<UserInputDTM> inputs) {
            if (inputs == null || inputs.Count == 0) {
                // Returns the shared static empty list, so callers must not add to the result in
                // this case.
                return EmptyMatches;
            }

            List<SQLInjectionDetailsDTM> matches = new List<SQLInjectionDetailsDTM>();
            for (int i = 0; i < inputs.Count; i++) {
                // For each input, see if they're causing an injection in the query

                UserInputDTM inputDTM = inputs[i];

                // inputDTM shouldn't be null, but just in case do a null check
                if (inputDTM != null) {
                    List<SQLInjectionDetailsDTM> matchesPartial = Scan(query, inputDTM);
                    if (matchesPartial != null) {
                        matches.AddRange(matchesPartial);
                        // Set only when Scan found at least one boundary crossing for this input,
                        // because Scan returns null otherwise.
                        inputDTM.Effective = true;
                    }
                }
            }

            return matches;
        }


        /// <summary>
        /// Scans the query looking for input matches to see if they're accessing
        /// keywords or language features, other than data. This will find injections
        /// that are based on the input leaking out of the data context and into
        /// the language context.
        /// 
        /// If the input is not leaking into the language context then it will not
        /// be flagged by this scan.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        private List<SQLInjectionDetailsDTM> Scan(string query, UserInputDTM input) {
            // Here we search the query for the input vector, then
            // use index info to see if the input vector crosses
            // the boundaries of the language constructs

            // matches will eventually contain details of the positions
            // that represent injections found in the query
            List<SQLInjectionDetailsDTM> matches = null;

            string targetStr = input.GetVector();

            int lastIndex = 0;
            // The match ignores case, so input "DROP" also matches "drop" in the query.
            int index = targetStr.Length == 0 ? -1 : query.IndexOf(targetStr, StringComparison.OrdinalIgnoreCase);
            while (index > -1) {
                // At each index that the input is found in the query
                // check if the input leaks into the language context

                SQLInjectionDetailsDTM matchingDetails = CheckIfCrossesBoundary(
                    query, index, input);
                // matchingDetails will be non-null in the case where the
                // the input does leak into the language context
                if (matchingDetails != null) {
                    // lazy load result list
                    matches = matches ?? new List<SQLInjectionDetailsDTM>();
                    matches.Add(matchingDetails);
                }

                // Advancing by one rather than by the vector length also finds overlapping
                // occurrences, e.g. "aa" in "aaa" at 0 and 1.
                lastIndex = index + 1;
                index = query.IndexOf(targetStr, lastIndex, StringComparison.OrdinalIgnoreCase);
            }

            return matches;
        }


        private SQLInjectionDetailsDTM CheckIfCrossesBoundary(string query, int index, UserInputDTM input) {
            string targetStr = input.GetVector();

            if (TokenBoundaries == null) {
                ScanTokenBoundaries(query);
            }

            // Here we look for one thing. That in between index and (index + targetStr.Length)
            // that we find a token boundary. If so then the user input is controlling what
            // language tokens are present in the query. 

            // If there's more than one token boundary that 
            // means that we're only showing one of the boundaries in the match
            int lastTokenBoundary = 0;
            // Walks the ascending boundaries until the first one past the match start. The
            // comparison then uses index, so with boundaries [0,7,12], index 8 and a 5-char
            // vector the check is 12 < 8+5, which is true.
            for (int i = 0; i < TokenBoundaries.Count; i++) {
                int tokenBoundary = TokenBoundaries[i];

                if (tokenBoundary > index) { // Once our token boundary exceeds the index
                                             // of the random data we can stop
                                             // because we've passed the region that we are interested in

                    // Check find we find a boundary crossing
                    if (tokenBoundary < (index + targetStr.Length)) {
                        // if we find a token boundary between index and (index + target.length())
                        // then we have a problem, because the user is controlling something that
                        // should not be under their control
                        return new SQLInjectionDetailsDTM {
                            Start = index,
                            Input = input,
                            End = index + targetStr.Length,
                            BoundaryOverrunIndex = tokenBoundary,
                            InputBoundaryIndex = lastTokenBoundary,
                            Query = query
                        };
                    }
                    else {
                        // we're done, we didn't cross a token boundary so we can end here
                        return null;
                    }
                }

                // Remembers the boundary at or before index, which is the reference point for the
                // crossing test above.
                lastTokenBoundary = tokenBoundary;
            }

            // Reached when no boundary lies after index, meaning the match sits in the last token.
            return null;
        }


        /// <summary>
        /// Test method for scanning token boundaries when query does not
        /// have inputs
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public List<String> ScanTokenBoundaries(String query) {
            return ScanTokenBoundaries(query, false);
        }

        /// <summary>
        /// Scans tokens of string. This should have one main side-effect which is
        /// populating a list of TokenBoundaries where each value is the character
        /// index of the start of the token.
        /// </summary>
        /// <param name="query">query string</param>
        /// <param name="buildTokens">if true return token list</param>
        private List<String> ScanTokenBoundaries(String query, bool buildTokens) {
            // Always replaces the list, so calling this resets any boundaries from an earlier
            // query.
            TokenBoundaries = new List<int>();

            State state = State.ExpectingToken;
            StringBuilder tokenBuilder = buildTokens ? new StringBuilder() : null;
            List<String> tokens = buildTokens ? new List<String>() : null;

            State originalState = state;
            for (int i = 0; i < query.Length; i++) {
                char c = query[i];

                // Saved before each step so that the skip and escape-block pseudo states can fall
                // back to the real state they interrupted.
                originalState = state;
                State? newState = ProcessState(state, c, i, query);
                if (newState.HasValue) {
                    // in this case the state has changed
                    state = newState.Value;

                    // This enforces specialized SQL variants
                    // Some SQL variants support escape sequences like \n, \t, \", etc
                    // and this makes sure we're in the right state
                    if (State.SkipNextCharacter.Equals(state)) {
                        // Skips the escaped character, e.g. the second quote of '' or the char
                        // after a backslash, so it cannot close the string.
                        i++;
                        state = originalState;
                    } else if (State.InsideStringEscapeBlock.Equals(state)) {
                        // Jumps to the escape block's end. If no end char exists the result is
                        // i+1, so the loop moves on by one character.
                        i = FindEscapedStringBoundary(i + 1, query);
                        state = originalState;
                    }

                    if (buildTokens) {
                        if (!state.Equals(originalState)) {
                            ProcessStateChange(tokenBuilder, tokens, c, originalState);
                        } else {
                            tokenBuilder.Append(c);
                        }
                    }
                }
            }

            if (buildTokens) {
                // This gets the leftovers in the buffer
                ProcessStateChange(tokenBuilder, tokens, '\n', State.ExpectingToken);
            }
            return tokens;
        }


        /// <summary>
        /// utility function to reset tokenBuilder, and add the finished token to tokens
        /// </summary>
        /// <param name="tokenBuilder">current token being built</param>
        /// <param name="tokens">list of tokens</param>
        /// <param name="lastTokenChar">the last char to be put into this token</param>
        /// <param name="originalState">state before switching to new state</param>
        private static void ProcessStateChange(
            StringBuilder tokenBuilder, List<String> tokens, char lastTokenChar, State originalState) {

            // A closing quote belongs to the string token, so it is appended before the token is
            // emitted. Any other change makes c the first char of the next token.
            if (IsQuotedState(originalState)) {
                // this is a special case where we end the quotes
                // we still want to set the last char in the 
                // buffer once we're done
                tokenBuilder.Append(lastTokenChar);
                string tokenStr = tokenBuilder.ToString();
                tokens.Add(tokenStr);
                tokenBuilder.Length = 0;
            } else {
                // here we're done building the token
                // so add it
                // note we need to convert to string before adding
                // because the string builder uses the same char
                // array internally instead of copying the chars
                string tokenStr = tokenBuilder.ToString();
                tokens.Add(tokenStr);
                // clear the token builder char buffer before running
                // through the next token
                tokenBuilder.Length = 0;
                // set the last char in the buffer for use in our next
                // token
                tokenBuilder.Append(lastTokenChar);
            }
        }

        protected static bool IsQuotedState(State originalState) {
            return State.InsideDoublequote.Equals(originalState) || State.InsideSinglequote.Equals(originalState);
        }


        protected State? ProcessState(State state, char c, int offset, String query) {
            State? resultState = null;
            switch (state) {
                case State.ExpectingToken:
                    resultState = ProcessExpectingToken(c, offset);
                    break;
                case State.InsideNumber:
                    resultState = ProcessNumber(c, offset);
                    break;
                case State.InsideToken:
                    resultState = ProcessInsideToken(c, offset);
                    break;
                case State.InsideDoublequote:
                    resultState = ProcessDoubleQuote(c, offset, query);
                    break;
                case State.InsideSinglequote:
                    resultState = ProcessSingleQuote(c, offset, query);
                    break;
                default:
                    // SkipNextCharacter and InsideStringEscapeBlock are always reset by the
                    // caller, so this only logs and leaves the state unchanged.
                    Logging.LogWarning("Reached strange state at state={0},offset={1} for query: {2}", state, offset, query);
                    break;
            }

            return resultState;
        }


        /// <summary>
        /// Finds the ending boundary of the escaped string block
        /// 
        /// Technically, the start of the escaped string sequence
        /// is the beginning of the block, and the end of the escaped
        /// string sequence is the end of the block.
        /// 
        /// But, since it could be either we treat them each as the opposite
        /// of each other so we can test to see if either one is the correct
        /// boundary.
        /// 
        /// 
        /// </summary>
        /// <param name="start"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        protected internal int FindEscapedStringBoundary(int start, String query) {
            for (int i = start; i < query.Length; i++) {
                if (IsStringEscapeSequenceEnd(query[i])) {
                    return i;
                }
            }
            // With no end char found, start is returned and scanning resumes right after the block
            // start.
            return start;
        }
        protected State ProcessNumber(char c, int offset) {
            if (Char.IsDigit(c) || c == '.') {
                return State.InsideNumber;
            } else {
                // A boundary is recorded at the first non-number char. That char itself is
                // consumed without starting a new token, so "1=" records only the boundary at '='.
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            }
        }
        protected State ProcessSingleQuote(char c, int offset, string query) {
            if (IsEscapeCharacter(c)) {
                return State.SkipNextCharacter;
            }

            if (IsStringEscapeSequenceStart(c)) {
                return State.InsideStringEscapeBlock;
            }

            if (c == '\'') {
                if (DoesSingleQuoteEscapeInsideSingleQuotes()) {
                    // could be an escaped '
                    

                    if (IsSingleQuote(query, offset + 1)) {
                        // escaped '' found
                        return State.SkipNextCharacter;
                    }
                } 

                // otherwise it's the end of the quote for sure
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            } else {
                return State.InsideSinglequote;
            }
        }
        protected State ProcessDoubleQuote(char c, int offset, string query) {
            if (IsEscapeCharacter(c)) {
                return State.SkipNextCharacter;
            }

            if (IsStringEscapeSequenceStart(c)) {
                return State.InsideStringEscapeBlock;
            }

            if (c == '"') {
                if (DoesDoubleQuoteEscapeInsideDoubleQuotes()) {
                    // could be an escaped "
                    if (IsDoubleQuote(query, offset + 1)) {
                        // escaped "" found
                        return State.SkipNextCharacter;
                    }
                }

                // otherwise it's the end of the quote for sure
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            } else {
                return State.InsideDoublequote;
            }
        }
        protected State ProcessExpectingToken(char c, int offset) {
            if (c == '\'') {
                TokenBoundaries.Add(offset);
                return State.InsideSinglequote;
            } else if (c == '\"') {
                TokenBoundaries.Add(offset);
                return State.InsideDoublequote;
            } else if (Char.IsDigit(c)) {
                TokenBoundaries.Add(offset);
                return State.InsideNumber;
            } else if (!Char.IsWhiteSpace(c)) {
                TokenBoundaries.Add(offset);
                return State.InsideToken;
            } else {
                return State.ExpectingToken;
            }
        }
        protected State ProcessInsideToken(char c, int offset) {

            if (c == '\'') {
                TokenBoundaries.Add(offset);
                return State.InsideSinglequote;
            } else if (c == '\"') {
                TokenBoundaries.Add(offset);
                return State.InsideDoublequote;
            } else if (
                c == '+' ||
                c == '=' ||
                c == '*' ||
                c == '-' ||
                c == '^') {
                // Operators end the current word but, as with numbers, start no token of their
                // own.
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            } else if (Char.IsWhiteSpace(c)) {
                TokenBoundaries.Add(offset);
                return State.ExpectingToken;
            } else {
                return State.InsideToken;
            }
        }

        protected internal static bool IsDoubleQuote(string query, int index) {
            // idx checks to make sure we're not in an array index error
            if (index < 0 || index >= query.Length) {
                return false;
            } else {
                return query[index] == '"';
            }
        }
        protected internal static bool IsSingleQuote(string query, int index) {
            // idx checks to make sure we're not in an array index error
            if (index < 0 || index >= query.Length) {
                return false;
            } else {
                return query[index] == '\'';
            }
        }
    }
}
