namespace DalteNo.Telemetry.Clients
{
    /// <summary>
    /// A factory to create <see cref="ITelemetryClient"/> instances.
    /// </summary>
    public interface ITelemetryClientFactory
    {
        /// <summary>
        /// Create a new instance of <see cref="ITelemetryClient"/>. The client returned should not be cached
        /// in the background in general because of two reasons.
        ///
        /// 1. Typically, in corporate environments http clients are regenerated when the invalidation window is
        /// hit. If a user initializes a client at pipeline startup and stores it indefinitely, the client's will
        /// lack up to date headers/handler resources like an HttpClient that was generated after a known
        /// invalidation window.
        /// 2. The default configuration can be updated at runtime and a factory is usually the correct place
        /// to act on these changes.
        /// </summary>
        ITelemetryClient Create();
    }
}
