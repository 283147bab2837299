/*
 * Sets the scanner's quoting rules for SQL Server: a doubled single or double quote escapes inside
 * its own quotes, no character acts as an escape character, and bracketed escape sequences are
 * supported.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqlServerScanner : AbstractSqlScanner 
    {
        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes()
        {
            return true;
        }

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }

        protected override bool IsEscapeCharacter(char c)
        {
            return false;
        }

        protected override bool DoesSupportStringEscapeSequences()
        {
            return true;
        }

        protected override bool IsStringEscapeSequenceStart(char c)
        {
            // '[' starts and ']' ends the sequence, matching SQL Server's bracketed identifiers
            // such as [Order Details].
            return c == '[';
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return c == ']';
        }
    }
}
