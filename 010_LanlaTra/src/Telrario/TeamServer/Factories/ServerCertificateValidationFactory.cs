using DalteNo.Configurations;
using NLog;
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using DalteNo.Logs;

namespace Telrario.TeamServer.Factories
{
    public class ServerCertificateValidationFactory
    {
        private static readonly ILogger ServerCertificateValidationLogger = NLogManager.CreateLogger("ServerCertificateValidation");
        private readonly bool _ignoreCertificateErrors;

        public ServerCertificateValidationFactory(IConfiguration configuration)
        {
            _ignoreCertificateErrors = configuration.GetBoolValue("api.certificate.ignore_cert_errors");
        }

        public Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> Create()
        {
            return _ignoreCertificateErrors ? IgnoreErrors : (Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool>) null;
        }

        private static bool IgnoreErrors(HttpRequestMessage message, X509Certificate2 serverCertificate, X509Chain trustChain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None)
                ServerCertificateValidationLogger.Trace(() => $"TLS validation errors '{errors}' were ignored for the request to '{message.RequestUri}' " +
                "because 'api.certificate.ignore_cert_errors' was enabled.");
            return true;
        }
    }
}
