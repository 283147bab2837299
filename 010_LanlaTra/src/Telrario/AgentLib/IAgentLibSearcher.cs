namespace Telrario.AgentLib
{
    /// <summary>
    /// Finds the native AgentLib module that AgentLibModule loads.
    /// </summary>
    public interface IAgentLibSearcher
    {
        /// <summary>
        /// The full path of the native module for this platform.
        /// </summary>
        string ResolveLibraryPath();
    }
}
