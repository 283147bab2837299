/*
 * Treats a value as safe exactly when the inherited Accept-header check passes.
 */
namespace LanlaTra.Plugins.Rasp.Validators
{
    public class AcceptEncodingValidator: TypeParsingValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidAcceptHeader(value);
        }
    }
}
