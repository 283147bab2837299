/*
 * Produces HttpClient instances for the server and announces when certificate settings change.
 * Each CreateHttpClient call reads api.url anew and builds a new HttpClientHandler, adding a proxy
 * and a client certificate when the injected factories supply them. It wraps that handler in a
 * RequestLoggingHandler with the log adapter and configuration, then sets the base address.
 * HttpClientUpdated fires only for keys under api.certificate., and the factory rebuilds no client
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using DalteNo.Configurations;
using DalteNo.Logs;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.RestEase;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        public event HttpClientUpdated HttpClientUpdated;

        private readonly Common.Configurations.IConfiguration config;
        private readonly IHttpClientHandlerProxyFactory proxyFactory;
        private readonly IClientCertificateFactory certificateFactory;
        private readonly ITeamServerRequestLog logAdapter;

        public TeamServerHttpClientFactory(Common.Configurations.IConfiguration config, IHttpClientHandlerProxyFactory proxyFactory, IClientCertificateFactory certificateFactory, ITeamServerRequestLog logAdapter)
        {
            this.config = config;
            this.proxyFactory = proxyFactory;
            this.certificateFactory = certificateFactory;
            this.logAdapter = logAdapter;

            this.config.ConfigChanged += Config_ConfigChanged;
        }

        public HttpClient CreateHttpClient()
        {
            string url = config.GetStringValue("api.url");

            // A missing or relative URL such as "server/" with no scheme is logged, and the method
            // returns null rather than throwing.
            if (!Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                Logging.LogError("Invalid URL specified for TeamServer: {0}", new object[] { url });
                return null;
            }

            HttpClient client = new HttpClient(new RequestLoggingHandler(CreateHandler(), logAdapter, config))
            {
                BaseAddress = new Uri(new Uri(url), "Telrario/")
            };
            // The client starts with no default headers, so requests carry only the headers added
            // per call.
            client.DefaultRequestHeaders.Clear();
            return client;
        }

        private HttpClientHandler CreateHandler()
        {
            // The handler neither stores nor sends cookies, and redirect responses come back to
            // the caller instead of being followed.
            HttpClientHandler handler = new HttpClientHandler()
            {
                UseCookies = false,
                AllowAutoRedirect = false
            };

            /* if ProxyFactory is able to successfully configure a proxy, TryCreate returns out parameter 
             * 'proxy' of type WebProxy; in that case, we enable the proxy on the HttpClientHandler */
            if (proxyFactory.TryCreate(out WebProxy proxy))
            {
                handler.Proxy = proxy;
                handler.UseProxy = true;
            }

            /* if CertificateFactory is able to successfully configure a certificate, TryCreate returns out parameter 
             * 'certificate' of type System.Security.Cryptography.X509Certificates.X509Certificate; in that case, we add 
             * the certificate to the HttpClientHandler */
            if (certificateFactory.TryCreate(out X509Certificate certificate))
            {
                // Manual mode is set before adding, since the handler uses its ClientCertificates
                // collection only in manual mode.
                handler.ClientCertificateOptions = ClientCertificateOption.Manual;
                handler.ClientCertificates.Add(certificate);
            }

            return handler;
        }

        private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            List<string> keys = e.ChangedValueKeys;
            // This is a prefix match, so "api.certificate.anything" triggers the event, while
            // "api.url" or proxy keys do not.
            bool changed = keys.Any(key => key.StartsWith("api.certificate."));
            if (changed)
            {
                OnHttpClientUpdated();
            }
        }

        protected virtual void OnHttpClientUpdated()
        {
            HttpClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
