/*
 * Declares two app domain state changes, to ready and to disabled, each returning a bool.
 */
namespace LanlaTra.Instrumentation.Profiler
{
    public interface IInstrumentationState
    {
        #region Public Methods

        bool SetAppDomainToReady();

        bool SetAppDomainToDisabled();

        #endregion Public Methods
    }
}
