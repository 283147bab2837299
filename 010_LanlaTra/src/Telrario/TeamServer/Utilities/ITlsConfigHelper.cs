namespace Telrario.TeamServer.Utilities
{
    /// <summary>
    /// A type that abstracts the logic required to build TLS configuration options needed
    /// to configure a module for running TLS connections.
    /// </summary>
    public interface ITlsConfigHelper
    {
        /// <summary>
        /// Builds the TLS settings used when setting up connections.
        /// </summary>
        TlsConfig Get();
    }
}
