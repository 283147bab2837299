namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// MySQL scanner.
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

        /// <summary>
        /// MySQL also reads a doubled double quote inside double quotes as one literal quote.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
