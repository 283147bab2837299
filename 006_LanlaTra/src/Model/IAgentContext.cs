namespace LanlaTra.Model
{
    /// <summary>
    /// Provides access to agent context objects for the current thread, and global app domain.
    /// </summary>
    public interface IAgentContext
    {
        IRequestContext Request { get; }
        IAssessContext Assess { get; }

        bool IsAppDomainSetup { get; }

        /// <summary>
        /// Returns a bool outcome of the readiness change; IsAppDomainSetup reports the current
        /// state.
        /// </summary>
        bool SetAppDomainReady(bool enabled);
    }
}
