namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// An entry point with the values passed in one call.
    /// </summary>
    public interface IInvokedEntryPoint
    {
        /// <summary>
        /// Access to entry point instance.
        /// </summary>
        IEntryPoint EntryPoint { get; }
        /// <summary>
        /// Values passed to the function, in parameter order.
        /// </summary>
        object[] FunctionParameterValues { get; }
        /// <summary>
        /// Looks up the passed value by parameter name.
        /// </summary>
        object GetParameterValue(string parameterName);
    }
}
