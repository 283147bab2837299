namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// EntryPoint type is the main data holding object for functions running in Telrario.
    /// </summary>
    public interface IEntryPoint
    {
        /// <summary>
        /// Name of the Function this entry point points to.
        /// </summary>
        string FunctionName { get; }

        /// <summary>
        /// Id of the function this entry point points to.
        /// </summary>
        string Id { get; }

        /// <summary>
        /// String type with namespace as FQN this entry point points to.
        /// </summary>
        string TypeFullName { get; }

        /// <summary>
        /// Method name for the type indicated by the name.
        /// </summary>
        string MethodName { get; }

        /// <summary>
        /// Parameter name split by separator.
        /// </summary>
        string[] MethodParameterNames { get; }

        /// <summary>
        /// Info for the trigger attribute this entry point points to.
        /// </summary>
        ITriggerInfo TriggerInfo { get; }

        /// <summary>
        /// True if the function executes in-proc/out-of-proc.
        /// </summary>
        bool IsInProcess { get; }

        /// <summary>
        /// True if the function executes in separate app-domain.
        /// NOTE: These are v4 functions that support the OOP subprocess execution model.
        /// </summary>
        bool IsIsolatedProcess { get; }
    }
}
