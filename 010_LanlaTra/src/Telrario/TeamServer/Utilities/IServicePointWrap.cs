namespace Telrario.TeamServer.Utilities
{
    /// <summary>
    /// Abstracts the ServicePoint type. This type is not thread-safe.
    /// </summary>
    public interface IServicePointWrap
    {
        /// <summary>
        /// In milliseconds. As with ServicePoint, -1 keeps connections open without a lease limit.
        /// </summary>
        int ConnectionLeaseTimeout { get; set; }
    }
}
