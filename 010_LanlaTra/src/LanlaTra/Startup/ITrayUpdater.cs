namespace LanlaTra.Startup
{
    /// <summary>
    /// Tells the tray service about the application when the agent runs with the service.
    /// </summary>
    public interface ITrayUpdater
    {
        void SendUpdate(int requestCount);
    }
}
