namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection
{
    /// <summary>
    /// SQL Server rules: a doubled quote of either kind escapes itself, backslash is not an escape
    /// character, and square brackets delimit escape sequences.
    /// </summary>
    public class SQLServerScanner : AbstractSQLScanner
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
            return c == '[';
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return c == ']';
        }
    }
}
