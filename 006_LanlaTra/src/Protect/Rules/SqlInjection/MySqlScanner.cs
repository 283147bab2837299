namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// MySQL also treats two double quotes inside a double-quoted string as one escaped quote.
    /// </summary>
    public class MySqlScanner : DefaultSqlScanner
    {
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
