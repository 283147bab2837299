/*
 * Keeps the default scanner's rules, except that a doubled double quote escapes inside double
 * quotes.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection;

public class SqliteScanner : DefaultSqlScanner {

	protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes() {
		return true;
	}

}
