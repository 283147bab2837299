/*
 * Supplies the base scanner's default dialect rules: a backslash escapes the next character, ''
 * stays inside a single-quoted string, and escape-block sequences never occur.
 */
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    public class DefaultSQLScanner : AbstractSQLScanner {

        protected override bool IsEscapeCharacter(char c) {
            return c == '\\';
        }

        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes() {
            return true;
        }

        /// <summary>
        /// So "" closes a double-quoted string and at once opens another, adding two token
        /// boundaries.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes() {
            return false;
        }

        protected override bool DoesSupportStringEscapeSequences() {
            return false;
        }

        protected override bool IsStringEscapeSequenceStart(char c) {
            return false;
        }

        protected override bool IsStringEscapeSequenceEnd(char c) {
            return false;
        }
    }
}
