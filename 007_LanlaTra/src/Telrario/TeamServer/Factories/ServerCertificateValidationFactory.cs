/*
 * Chooses the server certificate validation callback for the HTTP handler from the
 * ignore_cert_errors setting. When the setting is on, the callback accepts every server
 * certificate and traces any TLS errors it overrides. Otherwise no callback is supplied.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace Telrario.TeamServer.Factories
{
    public class ServerCertificateValidationFactory
    {
        private static readonly ILogger ServerCertificateValidationLogger = NLogManager.CreateLogger("ServerCertificateValidation");

        private readonly bool _ignoreCertificateErrors;

        public ServerCertificateValidationFactory(IConfiguration configuration)
        {
            // Read once at construction, so changing the setting afterwards does not affect this
            // instance.
            _ignoreCertificateErrors = configuration.GetBoolValue("api.certificate.ignore_cert_errors");
        }

        public System.Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>? Create()
        {
            if (_ignoreCertificateErrors)
            {
                return IgnoreErrors;
            }

            // Null lets HttpClientHandler apply its default certificate validation.
            return null;
        }

        /// <summary>
        /// This method intentionally swallows all TLS validation errors. 
        /// </summary>
        private static bool IgnoreErrors(
            HttpRequestMessage message,
            X509Certificate2 serverCertificate,
            X509Chain trustChain,
            SslPolicyErrors errors)
        {
            // Only requests that actually had validation errors are traced, and the lambda delays
            // building the message until trace logging is enabled.
            if (errors != SslPolicyErrors.None)
            {
                ServerCertificateValidationLogger.Trace(() => string.Format(
                    "TLS validation errors '{0}' were ignored for the request to '{1}' ",
                    errors,
                    message.RequestUri) + "because 'api.certificate.ignore_cert_errors' was enabled.");
            }

            return true;
        }
    }
}
