namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Validates the presence of unsafe characters in the Accept-Language header.
    /// </summary>
    public class AcceptLanguageValidator : TypeParsingValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // Shares the base accept-header check, so changing that check changes this header too.
            return IsValidAcceptHeader(value);
        }
    }
}
