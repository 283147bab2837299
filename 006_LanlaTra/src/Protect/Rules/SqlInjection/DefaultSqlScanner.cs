/*
 * Defines the baseline dialect: no backslash escape, no escape blocks, and a double quote always
 * closes a double-quoted string. Dialect scanners derive from it and override only what differs.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class DefaultSqlScanner : AbstractSqlScanner
    {
        /// <summary>
        /// ANSI SQL has no backslash escape; a backslash is an ordinary character inside strings.
        /// </summary>
        protected override bool IsEscapeCharacter(char c)
        {
            return false;
        }

        /// <summary>
        /// For example, 'O''Brien' scans as one string, with boundaries at offset 0 and at its
        /// final quote, offset 9.
        /// </summary>
        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes()
        {
            return true;
        }

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return false;
        }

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
