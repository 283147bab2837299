/*
 * Keeps DefaultSQLScanner's behaviour but lets a doubled double quote escape itself.
 */
namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection
{
    public class SqliteScanner : DefaultSQLScanner
    {
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
