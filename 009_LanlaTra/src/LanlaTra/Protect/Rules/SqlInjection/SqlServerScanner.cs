namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// A SQL scanner for use with SQL Server
    /// </summary>
    public class SqlServerScanner : AbstractSqlScanner
    {
        /// <inheritdoc />
        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes() => true;

        /// <inheritdoc />
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes() => true;

        /// <inheritdoc />
        protected override bool IsEscapeCharacter(char c) => false;

        /// <inheritdoc />
        protected override bool DoesSupportStringEscapeSequences() => true;

        /// <inheritdoc />
        protected override bool IsStringEscapeSequenceStart(char c) => c == '[';

        /// <inheritdoc />
        protected override bool IsStringEscapeSequenceEnd(char c) => c == ']';
    }
}
