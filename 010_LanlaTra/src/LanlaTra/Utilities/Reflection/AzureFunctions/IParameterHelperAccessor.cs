namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    /// <summary>
    /// Given the instace of the ParameterHelper provides access to its reflected memebers.
    /// It is an open-source Microsoft binary that is colocated on the functions host.
    /// </summary>
    public interface IParameterHelperAccessor : IObjectAccessor
    {
        /// <summary>
        /// Holds the paramters once they have been created.
        /// </summary>
        object[] InvokeParameters { get; }
    }
}
