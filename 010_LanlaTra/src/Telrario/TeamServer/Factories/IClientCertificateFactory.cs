using System.Security.Cryptography.X509Certificates;

namespace Telrario.TeamServer.Factories {

    /// <summary>
    /// Interface for creating a client certificate used when interacting with TeamServer
    /// </summary>
    public interface IClientCertificateFactory {

        /// <summary>
        /// Attempt to create a client certificate based on application configuration.
        /// Returns false if unable to create a certificate.
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        bool TryCreate(out X509Certificate certificate);
    }
}
