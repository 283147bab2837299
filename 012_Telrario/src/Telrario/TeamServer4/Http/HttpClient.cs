/*
 * Declares the choices for where a client certificate comes from, a try-pattern certificate
 * factory, and an HTTP client factory with an update event.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace Telrario.TeamServer4.Http
{
    public enum CertificateLocation
    {
        None,
        File,
        Store
    }

    public interface IClientCertificateFactory
    {
        /// <summary>
        /// The bool result tells whether the out parameter holds a usable certificate.
        /// </summary>
        bool TryCreate(out X509Certificate certificate);
    }
}

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public delegate void HttpClientUpdated(object sender, EventArgs e);

    public interface ITeamServerHttpClientFactory
    {
        HttpClient CreateHttpClient();
        event HttpClientUpdated HttpClientUpdated;
    }
}
