namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Validates the presence of unsafe characters in the Accept-Encoding header.
    /// </summary>
    public class AcceptEncodingValidator : TypeParsingValidator
    {
        /// <inheritdoc />
        public override bool IsSafe(string value)
        {
            // IsValidAcceptHeader comes from the base type; whatever it accepts here is accepted
            // for Accept-Encoding.
            return IsValidAcceptHeader(value);
        }
    }
}
