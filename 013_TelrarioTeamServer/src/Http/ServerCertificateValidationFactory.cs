/*
 * Supplies the per-handler server certificate callback from one flag, read once at construction.
 * When ignore_cert_errors is set, Create returns IgnoreErrors, which accepts every server
 * certificate and traces the errors it overrode. Otherwise Create returns null and the handler
 * keeps default validation.
 */
namespace Telrario.TeamServer.Http
{
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using System;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Builds a server certificate validation function that can be used to check server certificates for degrees of validity.
    /// </summary>
    public class ServerCertificateValidationFactory
    {
        private static readonly NLog.ILogger ServerCertificateValidationLogger = NLogManager.CreateLogger("ServerCertificateValidation");
        /// <summary>
        /// Fixed for the lifetime of this instance; later configuration changes do not alter what
        /// Create returns.
        /// </summary>
        private readonly bool _ignoreCertificateErrors;

        public ServerCertificateValidationFactory(IConfiguration configuration)
        {
            _ignoreCertificateErrors = configuration.GetBoolValue("api.certificate.ignore_cert_errors");
        }

        public Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> Create()
        {
            if (_ignoreCertificateErrors)
            {
                return IgnoreErrors;
            }

            return null;
        }

        private static bool IgnoreErrors(
            HttpRequestMessage message,
            X509Certificate2 serverCertificate,
            X509Chain trustChain,
            SslPolicyErrors errors)
        {
            // Traces only when there was something to ignore, so clean handshakes produce no
            // output.
            if (errors != SslPolicyErrors.None)
            {
                ServerCertificateValidationLogger.Trace(() => $"TLS validation errors '{errors}' were ignored for the request to '{message.RequestUri}' " +
                                                              "because 'api.certificate.ignore_cert_errors' was enabled.");
            }

            return true;
        }
    }
}
