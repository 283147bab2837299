namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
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
        /// Treats a doubled "" inside a double-quoted string as an escaped quote, in addition to
        /// the backslash handling.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
