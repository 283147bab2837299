namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// The control type for a control rule.
    /// <para />
    /// > Sanitizer
    /// <para />
    /// > Validator
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// Denotes a sanitizer.
        /// </summary>
        Sanitizer,

        /// <summary>
        /// Denotes a validator.
        /// </summary>
        Validator
    }
}
