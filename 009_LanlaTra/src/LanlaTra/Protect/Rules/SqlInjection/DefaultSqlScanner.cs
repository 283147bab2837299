namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Default ANSI-compliant SQL scanner.
    /// </summary>
    public class DefaultSqlScanner : AbstractSqlScanner
    {
        protected override bool IsEscapeCharacter(char c)
        {
            // ANSI SQL has no backslash escape; a backslash is an ordinary character inside strings.
            return false;
        }

        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes()
        {
            // A doubled single quote inside a single-quoted string stands for one literal quote,
            // as in 'it''s'.
            return true;
        }

        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return false;
        }

        protected override bool DoesSupportStringEscapeSequences()
        {
            // With no escape-sequence support, the start and end checks below are never meaningful
            // and return false.
            return false;
        }

        protected override bool IsStringEscapeSequenceStart(char c)
        {
            return false;
        }

        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return false;
        }
    }
}
