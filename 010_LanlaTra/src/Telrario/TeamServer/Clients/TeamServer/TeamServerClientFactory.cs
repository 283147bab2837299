using System;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Utilities;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.RestEase;
using Telrario.TeamServer.Utilities;
using RestEase;
using HttpUtil = Telrario.TeamServer.Utilities.HttpUtil;

namespace Telrario.TeamServer.Clients.TeamServer
{
    /// <summary>
    /// Component for creating instances of <see cref="ITeamServerClient"/>.
    /// </summary>
    public class TeamServerClientFactory : ITeamServerClientFactory
    {
        private const string UserAgentNameNetFramework = "JalsaTixAgent";
        private const string UserAgentNameNetCore = "TelrarioNetCoreAgent";

        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly Base64UrlSerializer _base64UrlSerializer;
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly TeamServerResponseDeserializer _deserializer;
        private readonly string _userAgent;

        public event TeamServerClientUpdated TeamServerClientUpdated;

        /// <summary>
        /// Creates a new instance of <see cref="TeamServerClientFactory"/>.
        /// </summary>
        /// <param name="httpClientFactory">Instance of <see cref="ITeamServerHttpClientFactory"/> used to create <see cref="ITeamServerClient"/>.</param>
        /// <param name="base64UrlSerializer">The serilizer used to convert keys to Base64Url-friendly versions.</param>
        /// <param name="config">Configuration component.</param>
        public TeamServerClientFactory(
            ITeamServerHttpClientFactory httpClientFactory,
            Base64UrlSerializer base64UrlSerializer,
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IAgentLangUtil agentLangUtil,
            TeamServerResponseDeserializer deserializer)
        {
            _httpClientFactory = httpClientFactory;
            _base64UrlSerializer = base64UrlSerializer;
            _config = config;
            _runtimeUtil = runtimeUtil;
            _deserializer = deserializer;

            _config.ConfigChanged += OnConfigChanged;
            _userAgent = $"{agentLangUtil.GetUserAgentProductName()}/{VersionUtil.CurrentVersion}";
        }

        /// <summary>
        /// Creates a new instance of <see cref="ITeamServerClient"/>.
        /// </summary>
        /// <returns>A new instance of <see cref="ITeamServerClient"/>.</returns>
        public ITeamServerClient Create()
        {
            var client = new RestClient(_httpClientFactory.CreateHttpClient())
            {
                RequestPathParamSerializer = _base64UrlSerializer,
                ResponseDeserializer = _deserializer
            };

            var teamServerClient = client.For<ITeamServerClient>();
            teamServerClient.ApiKey = _config.GetStringValue("api.api_key");
            teamServerClient.Authorization = GetAuthorizationHeader();
            teamServerClient.UserAgent = _userAgent;

            return teamServerClient;
        }

        private string GetAuthorizationHeader()
        {
            var username = _config.GetStringValue("api.user_name");
            var serviceKey = _config.GetStringValue("api.service_key");

            return HttpUtil.CreateAuthKey(username, serviceKey);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Any(x => x == "api.api_key"
                || x == "api.url"
                || x == "api.user_name"
                || x == "api.service_key"
                || x.StartsWith("api.certificate.")))
            {
                OnTeamServerClientUpdated();
            }
        }

        protected virtual void OnTeamServerClientUpdated()
        {
            TeamServerClientUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribes from events.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from config changes
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
