namespace DalteNo
{
    /// <summary>
    /// Interface for abstracting whether the Sensors is executing in a .NET Framework or
    /// CoreCLR process. This allows us to avoid using platform specific compilation symboles
    /// like #ifdef CORECLR and can make it easier to test
    /// </summary>
    public interface ILanlaTraRuntime
    {
        /// <summary>
        /// Gets a value indicating whether we are executing inside of a .NET Framework process.
        /// Defaults to true
        /// </summary>
        bool IsNetFramework { get; }

        /// <summary>
        /// Gets a value indicating whether we are executing inside of a .NET Core process.
        /// Defaults to false.
        /// </summary>
        bool IsCoreClr { get; }

        /// <summary>
        /// Gets a value indicating whether we are executing inside of the .NET Core Agent 
        /// Service process. Defaults to false.
        /// </summary>
        bool IsInsideAgentService { get; }
    }
}
