namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// MySQL also treats two double quotes inside a double-quoted string as one escaped quote.
    /// </summary>
    public class MySqlScanner : DefaultSqlScanner
    {
        /// <summary>
        /// MySQL, unlike ANSI SQL, reads a backslash inside quotes as escaping the next character.
        /// </summary>
        protected override bool IsEscapeCharacter(char c)
        {
            return c == '\\';
        }

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
