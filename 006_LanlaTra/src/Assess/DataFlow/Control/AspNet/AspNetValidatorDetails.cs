/*
 * Immutable pair of a validated control's name and its value, both set once by the constructor and
 * exposed only through get-only properties.
 */
using DalteNo.Policy;

namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    public class AspNetValidatorDetails
    {
        public string ValidatedControlName { get; }
        public string ValidatedControlValue { get; }

        public AspNetValidatorDetails(string validatedControlName, string validatedControlValue)
        {
            ValidatedControlName = validatedControlName;
            ValidatedControlValue = validatedControlValue;
        }
    }
}
