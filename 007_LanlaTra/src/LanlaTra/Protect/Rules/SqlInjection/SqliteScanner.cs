/*
 * Default scanner in which a doubled double quote escapes inside double quotes.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class SqliteScanner : DefaultSqlScanner
    {
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
