using EvraRel.Reflection;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Holds information about the application being built.
    /// </summary>
    public interface IApplicationBuildContext
    {
        bool IsInitialized {get;}
        void InitializeFromApplication(HttpConfigurationAccessor httpConfigurationAccessor);

        /// <summary>
        /// Returns the accessor supplied to InitializeFromApplication; check IsInitialized first.
        /// </summary>
        HttpConfigurationAccessor GetHttpConfiguration();
    }
}
