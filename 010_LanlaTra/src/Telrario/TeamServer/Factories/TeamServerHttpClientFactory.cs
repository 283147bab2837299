using DalteNo;
using DalteNo.Configurations;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Handlers;
using Telrario.TeamServer.Services;
using System;
using System.Net.Http;
using Telrario.TeamServer.RestEase;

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
            if (_config.GetStringValue("api.url") is string baseUri &&
                baseUri != null)
            {
                var messageHandler = _httpHandlerFactory.Create();

                return new HttpClient(
                    new RequestLoggingHandler(
                        _teamServerCompressionConfigurator.UseCompression
                            ? new DynamicGzipRequestHandler(messageHandler)
                            : messageHandler))
                {
                    BaseAddress = new Uri(new Uri(baseUri), "Telrario/")
                }
                .Also(x => x.DefaultRequestHeaders.Clear())
                .Also(_ => _servicePointConfigurator.Setup());
            }
            else
            {
                throw new ArgumentNullException("Telrario API URL returned null from Configuration");
            }
        }
    }
}
