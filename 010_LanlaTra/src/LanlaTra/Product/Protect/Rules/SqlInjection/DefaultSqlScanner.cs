namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// This is an ANSI standard compatible default scanner.
    /// </summary>
    public class DefaultSqlScanner : AbstractSqlScanner
    {
        /// <summary>
        /// Used to see if single or double quotes are being escaped, as well as characters like \n \t \r etc.
        /// </summary>
        protected override bool IsEscapeCharacter(char c)
        {
            // ANSI SQL has no backslash escape; a backslash is an ordinary character inside strings.
            // MySqlScanner overrides this.
            return false;
        }

        /// <summary>
        /// Used to determine how ' should be handled when a escape happens outside quoted the string.
        /// </summary>
        protected override bool DoesSingleQuoteEscapeInsideSingleQuotes()
        {
            // Inside a single-quoted string, a doubled '' stands for one quote and does not close
            // the string.
            return true;
        }

        /// <summary>
        /// Used to determine how " should be handled when a escape happens outside quoted the string.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            // A doubled "" is not treated as an escape here. MySqlScanner overrides this.
            return false;
        }

        /// <summary>
        /// Used to determine if this database supports sequences within input
        /// i.e. \n used by a lot of DBs to represent a new line
        /// </summary>
        protected override bool DoesSupportStringEscapeSequences()
        {
            // Because this returns false, the two sequence start and end checks below are never
            // consulted for this scanner.
            return false;
        }

        /// <summary>
        /// Used to determine if a string escape sequence is starting, only called if DoesSupportStringEscapeSequences()
        /// returns true.
        /// </summary>
        protected override bool IsStringEscapeSequenceStart(char c)
        {
            return false;
        }

        /// <summary>
        /// Used to determine if a string escape sequence is ending, only called if DoesSupportStringEscapeSequences()
        /// returns true.
        /// </summary>
        protected override bool IsStringEscapeSequenceEnd(char c)
        {
            return false;
        }
    }
}
