namespace LanlaTra.Protect.Validators
{
    /// <summary>
	/// Handles HttpRequest Header Accept-Language
	/// </summary>
	public class AcceptLanguageValidator : TypeParsingValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // The same token grammar as Accept is used, so letters, plus, slash, star and hyphen
            // pass and digits do not.
            return IsValidAcceptHeader(value);
        }
    }
}
