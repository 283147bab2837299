namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// An object that can get the physical installation path of the HTTP server.
    /// </summary>
    public interface IServerPathGetter
    {
        /// <summary>
        /// The server path.
        /// </summary>
        string ServerPath { get; }
    }
}
