namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// MySQL scanner.
    /// </summary>
    public class MySqlScanner : DefaultSqlScanner
    {
        /// <summary>
        /// MySQL also reads a doubled double quote inside double quotes as one literal quote.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
