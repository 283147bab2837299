namespace LanlaTra.Diagnostics
{

    /// <summary>
    /// Start/Shutdown pair for the diagnostics listener, and Shutdown covers the case where no
    /// remoting is used.
    /// </summary>
    public interface IDiagnosticsListener
    {
        void Start();

        // The IDiagnosticsApi includes a custom base interface, IDisconnectable.  But we also need to handle the non-remoting
        // case, so we just add our own Shutdown() method.
        void Shutdown();
    }
}
