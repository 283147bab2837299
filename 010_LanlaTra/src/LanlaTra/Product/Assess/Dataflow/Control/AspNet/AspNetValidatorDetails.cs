namespace LanlaTra.Product.Assess.Dataflow.Control.AspNet
{
    /// <summary>
    /// Details from an ASP validator. Simple data class; no business logic.
    /// </summary>
    public class AspNetValidatorDetails
    {
        /// <summary>
        /// Name of the control being validated.
        /// </summary>
        public string ValidatedControlName { get; }

        /// <summary>
        /// Value of the control being validated.
        /// </summary>
        public string ValidatedControlValue { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="validatedControlName">Name of the control being validated</param>
        /// <param name="validatedControlValue">Value of the control being validated</param>
        public AspNetValidatorDetails(string validatedControlName, string validatedControlValue)
        {
            // Both values are stored as given, with no checks here. AspNetValidatorReflector
            // builds this only with a non-empty name and a non-null value.
            ValidatedControlName = validatedControlName;
            ValidatedControlValue = validatedControlValue;
        }
    } //class
} //namespace
