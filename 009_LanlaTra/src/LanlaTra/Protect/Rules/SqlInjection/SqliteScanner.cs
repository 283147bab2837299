namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// A SQL scanner for use with SQLite
    /// </summary>
    public class SqliteScanner : DefaultSqlScanner
    {
        /// <summary>
        /// SQLite has double quotes escape character inside double quotes
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes() => true;
    }
}
