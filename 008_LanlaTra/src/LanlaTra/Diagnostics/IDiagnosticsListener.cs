/*
 * Diagnostics listener contract with a Start call and a matching Shutdown.
 */
namespace LanlaTra.Diagnostics
{
    public interface IDiagnosticsListener
    {    
        void Start();

        void Shutdown();
    }
}
