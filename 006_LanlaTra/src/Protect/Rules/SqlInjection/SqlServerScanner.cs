/*
 * Sets the base scanner's quoting hooks for SQL Server: a doubled quote escapes inside matching
 * quotes, no single character acts as an escape, and escape sequences are supported.
 */
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    // https://msdn.microsoft.com/en-us/library/ms179899.aspx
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

        /// <summary>
        /// Square brackets open and close the escape sequence, the form SQL Server uses for
        /// delimited identifiers such as [order].
        /// </summary>
        protected override bool IsStringEscapeSequenceStart(char c)
        {
            return c == '[';
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return c == ']';
        }
    }
}
