using System.Collections.Generic;


namespace LanlaTra.Owin.Framework
{
    public delegate void ApplicationBuiltHandler(object sender, ApplicationBuiltEventArgs args);

    /// <summary>
    /// Holds multiple <see cref="IApplicationBuildContext"/> instances, and publishes an
    /// event when an application build has been completed.  Only one instance of
    /// an <see cref="IGlobalApplicationBuildContext"/> instance is meant to exist at
    /// a time.
    /// </summary>
    public interface IGlobalApplicationBuildContext
    {
        /// <summary>
        /// Raised when OnApplicationBuilt reports a completed build; handlers receive the sender
        /// and ApplicationBuiltEventArgs.
        /// </summary>
        event ApplicationBuiltHandler ApplicationBuilt;

        /// <summary>
        /// Called when a new application build has been completed.
        /// </summary>
        void OnApplicationBuilt(IApplicationBuildContext buildContext);

        /// <summary>
        /// Read-only view of the build contexts held, so callers cannot add contexts through it.
        /// </summary>
        IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts();
    }
}
