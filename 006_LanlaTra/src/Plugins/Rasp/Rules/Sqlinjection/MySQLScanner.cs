/*
 * Default scanner rules, except a doubled double quote escapes inside double quotes.
 */
namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    public class MySQLScanner : DefaultSQLScanner{

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes(){
            return true;
        }
    }
}
