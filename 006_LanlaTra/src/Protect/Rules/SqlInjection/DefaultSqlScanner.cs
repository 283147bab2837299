namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class DefaultSqlScanner : AbstractSqlScanner
    {
        /// <summary>
        /// Backslash escapes the next character inside both kinds of quote.
        /// </summary>
        protected override bool IsEscapeCharacter(char c)
        {
            return c == '\\';
        }

        /// <summary>
        /// Standard SQL doubling: two single quotes inside a single-quoted string stand for one
        /// quote.
        /// </summary>
        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes()
        {
            return true;
        }

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return false;
        }

        /// <summary>
        /// This dialect has no escape blocks, so FindEscapedStringBoundary is never reached here.
        /// </summary>
        protected override bool DoesSupportStringEscapeSequences()
        {
            return false;
        }

        protected override bool IsStringEscapeSequenceStart(char c)
        {
            return false;
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return false;
        }
    }
}
