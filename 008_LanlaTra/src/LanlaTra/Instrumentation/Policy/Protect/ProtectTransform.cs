namespace LanlaTra.Instrumentation.Policy.Protect
{
    /// <summary>
    /// An enum to encapsulate the type of transform to perform on the method.
    /// </summary>
    public enum ProtectTransform
    {
        /// <summary>
        /// Just hook in the ProtectCodeTransform for protect rules.
        /// </summary>
        ProtectCodeTransform,

        /// <summary>
        /// Hook in the ProtectCodeTransform for protect rules with return values.
        /// </summary>
        ProtectWithReturnCodeTransform,
        
        /// <summary>
        /// Hook in the ProtectValueTaskCodeTransform for protect rules with return values.
        /// </summary>
        ProtectWithReturnValueTaskTransform
    }
}
