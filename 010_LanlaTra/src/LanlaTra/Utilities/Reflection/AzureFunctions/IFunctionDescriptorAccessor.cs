namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// Given the instace of the FunctionDescriptor provide access to its reflected memebers.
    /// </summary>
    public interface IFunctionDescriptorAccessor : IObjectAccessor
    {
        /// <summary>
        /// Id of the entry point for the function.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// Type with namespace as FQN this entry point points to.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Method name for the type indicated by the name.
        /// </summary>
        string ShortName { get; }

        /// <summary>
        /// Accessor for the parameter responsible for triggering the function.
        /// </summary>
        IParameterDescriptorAccessor TriggerParameterDescriptor { get; }

        /// <summary>
        /// Accessors for the parameters that are evaluated and passed to the method as it is triggered.
        /// If any of the parameters are bound then they will show up here as well.
        /// </summary>
        System.Collections.Generic.IEnumerable<IParameterDescriptorAccessor> Parameters { get; }
    }
}
