namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public class MySqlScanner : DefaultSqlScanner
    {
        /// <summary>
        /// Treats a doubled "" inside a double-quoted string as an escaped quote, in addition to
        /// the base backslash handling.
        /// </summary>
        protected override bool DoesDoubleQuoteEscapeInsideDoubleQuotes()
        {
            return true;
        }
    }
}
