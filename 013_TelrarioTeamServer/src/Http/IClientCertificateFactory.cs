using System.Security.Cryptography.X509Certificates;

namespace Telrario.TeamServer.Http
{
    /// <summary>
    /// Returning false means no client certificate is attached and the handler keeps its defaults.
    /// </summary>
    public interface IClientCertificateFactory
    {
        /// <summary>
        /// Creates an X509 Certificate used for the HTTP Client. This is for a user-specified client TLS certificate.
        /// </summary>
        /// <param name="certificate">out: the X509 Certificate</param>
        /// <returns>True if a client certificate was provided and set</returns>
        bool TryCreate(out X509Certificate certificate);
    }
}
