/*
 * Sets the shared scanner's rules for SQL Server: a doubled quote escapes inside its own quote
 * type, no character serves as an escape character, and square brackets open and close an escape
 * sequence.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection;

public class SqlServerScanner : AbstractSqlScanner {

	protected override bool DoesSingleQuoteEscapeInsideSingleQuotes() {
		return true;
	}

	protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes() {
		return true;
	}

	protected override bool IsEscapeCharacter(char c) {
		return false;
	}

	protected override bool DoesSupportStringEscapeSequences() {
		return true;
	}

	protected override bool IsStringEscapeSequenceStart(char c) {
		return c == '[';
	}

	protected override bool IsStringEscapeSequenceEnd(char c) {
		return c == ']';
	}

}
