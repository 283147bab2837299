/*
 * Host contract with a boolean Initialize, TerminateApplication, and a TerminateOnError flag.
 */
namespace LanlaTra
{
    public interface IBaseTelrarioHost
    {
        bool TerminateOnError { get; }

        bool Initialize();

        void TerminateApplication();
    }
}
