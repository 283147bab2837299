/*
 * Moves the app domain to ready or disabled, each reporting a boolean result.
 */
namespace LanlaTra.Instrumentation.Profiler
{
    public interface IInstrumentationState
    {
        bool SetAppDomainToReady();

        bool SetAppDomainToDisabled();
    }
}
