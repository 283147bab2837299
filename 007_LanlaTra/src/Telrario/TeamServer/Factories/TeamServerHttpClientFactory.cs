/*
 * Creates the HttpClient for the API. It requires api.url, gets a transport handler from
 * IHttpHandlerFactory and, when compression is on, wraps it in DynamicGzipRequestHandler.
 * RequestLoggingHandler sits outermost, so it handles each request before the gzip handler does.
 * Every call also runs the global service point setup.
 */
using System;
using System.Net.Http;
using DalteNo.Configurations;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Handlers;
using Telrario.TeamServer.Services;

namespace Telrario.TeamServer.Factories
{
    public class TeamServerHttpClientFactory : ITeamServerHttpClientFactory
    {
        private readonly IConfiguration _config;
        private readonly IGlobalServicePointConfigurator _servicePointConfigurator;
        private readonly IHttpHandlerFactory _httpHandlerFactory;
        private readonly ITeamServerCompressionConfigurator _teamServerCompressionConfigurator;

        public TeamServerHttpClientFactory(
            IConfiguration config,
            IGlobalServicePointConfigurator servicePointConfigurator,
            IHttpHandlerFactory httpHandlerFactory,
            ITeamServerCompressionConfigurator teamServerCompressionConfigurator)
        {
            _config = config;
            _servicePointConfigurator = servicePointConfigurator;
            _httpHandlerFactory = httpHandlerFactory;
            _teamServerCompressionConfigurator = teamServerCompressionConfigurator;
        }

        public HttpClient CreateHttpClient()
        {
            var telrarioTsUrl = _config.GetStringValue("api.url");
            if (telrarioTsUrl == null)
            {
                // Only null is rejected here; an empty or malformed URL fails later in the Uri
                // constructor with a UriFormatException.
                throw new ArgumentNullException("Telrario API URL returned null from Configuration");
            }

            HttpMessageHandler handler = _httpHandlerFactory.Create();
            if (_teamServerCompressionConfigurator.UseCompression)
            {
                handler = new DynamicGzipRequestHandler(handler);
            }

            var client = new HttpClient(new RequestLoggingHandler(handler))
            {
                BaseAddress = new Uri(new Uri(telrarioTsUrl), "Telrario/")
            };
            client.DefaultRequestHeaders.Clear();

            // Runs on every client creation, after the client has been built.
            _servicePointConfigurator.Setup();

            return client;
        }
    }
}
