/*
 * Holds, read-only after construction, the name of a validated control and that control's value as
 * a string.
 */
namespace LanlaTra.Product.Assess.DataFlow.Control.AspNet
{
    public class AspNetValidatorDetails
    {
        public string ValidatedControlName { get; }
        public string ValidatedControlValue { get; }

        public AspNetValidatorDetails(
            string validatedControlName,
            string validatedControlValue)
        {
            ValidatedControlName    = validatedControlName;
            ValidatedControlValue   = validatedControlValue;
        }
    }
}
