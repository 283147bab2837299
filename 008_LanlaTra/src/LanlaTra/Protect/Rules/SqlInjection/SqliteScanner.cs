/*
 * Default dialect, except doubled double quotes escape inside double-quoted strings.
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
