namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// Given the instace of the FunctionParameter or TriggerParameter provides access
    /// to the its reflected members, which are used to describe function parameters passed
    /// to a function that is being evaluated.
    /// </summary>
    public interface IParameterDescriptorAccessor : IObjectAccessor
    {
        /// <summary>
        /// Name of the type.
        /// </summary>
        string Type { get; }

        /// <summary>
        /// Paramter name.
        /// </summary>
        string Name { get; }
    }
}
