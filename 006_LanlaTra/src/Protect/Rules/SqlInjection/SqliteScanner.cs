/*
 * Keeps the default scanner's behaviour but treats a doubled double quote inside double quotes as
 * an escape.
 */
using DalteNo.TeamServerMessages.Details;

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
