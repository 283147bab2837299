namespace LanlaTra.Sensors.Model
{
    /// <summary>
    /// The <see cref="IAgentContext"/> class. Has all the context information
    /// for the Agent. This class gets initialized (Setup) first in the environment,
    /// and should happen before any sensor is used or any processing is done.
    /// </summary>
    public interface IAgentContext
    {
        /// <summary>
        /// <see cref="IRequestContext"/> instance if available.
        /// </summary>
        IRequestContext Request { get; }

        /// <summary>
        /// <see cref="IAssessContext"/> instance if available.
        /// </summary>
        IAssessContext Assess { get; }

        /// <summary>
        /// Whether if the framework knows if an application domain
        /// has been created, and set as ready (meaning it is meant to
        /// be used), or not.
        /// </summary>
        bool IsAppDomainSetup { get; }

        /// <summary>
        /// Sets the app domain (meaning the process too) to ready and
        /// usable, rather than unknown or not yet setup.
        /// </summary>
        /// <param name="enabled">
        /// if it has been setup true, otherwise false
        /// </param>
        /// <returns>
        /// Whether if the process is ready and usable.
        /// </returns>
        bool SetAppDomainReady(bool enabled);
    }
}
