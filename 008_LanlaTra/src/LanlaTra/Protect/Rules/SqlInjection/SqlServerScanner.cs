namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Here both quote kinds escape by doubling, a backslash is not an escape character, and a
    /// '[' ... ']' pair forms a string escape sequence.
    /// </summary>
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
            return c == '[';
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return c == ']';
        }
    }
}
