/*
 * Delegates the Accept-Language safety check to the inherited IsValidAcceptType parsing.
 */
namespace LanlaTra.Protect.Validators
{
    public class AcceptLanguageValidator : TypeParsingValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidAcceptType(value);
        }
    }
}
