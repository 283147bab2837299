namespace LanlaTra.Assess.DataFlow.Control.AspNet
{
    /// <summary>
    /// Contains the details of an ASP.Net validator.
    /// </summary>
    public class AspNetValidatorDetails
    {
        private readonly string validatedControlName;

        private readonly string validatedControlValue;

        /// <summary>
        /// Gets the name of the validated control.
        /// </summary>
        public string ValidatedControlName => validatedControlName;

        /// <summary>
        /// Gets the value of the validated control(s).
        /// </summary>
        public string ValidatedControlValue => validatedControlValue;

        /// <summary>
        /// Constructs an ASP.Net validator details object.
        /// </summary>
        /// <param name="validatedControlName">The name of the validated control</param>
        /// <param name="validatedControlValue">The value of the validated control(s)</param>
        public AspNetValidatorDetails(string validatedControlName, string validatedControlValue)
        {
            this.validatedControlName = validatedControlName;
            this.validatedControlValue = validatedControlValue;
        }
    }
}
