/*
 * Builds RestEase-backed ITeamServerClient proxies on an HttpClient from
 * ITeamServerHttpClientFactory, with Base64UrlSerializer encoding path parameters. Each Create
 * call reads the API key, the Authorization value (built from user name and service key) and a
 * runtime-specific User-Agent from configuration at that moment. A client that already exists does
 * not see later edits to those values. Instead, the factory watches configuration and raises
 * TeamServerClientUpdated when any of the three credential keys changes, so subscribers can call
 * Create again.
 */
using System;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Utilities;
using Telrario.TeamServer4.RestEase;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public class TeamServerClientFactory : ITeamServerClientFactory
    {
        /// <inheritdoc />
        public event TeamServerClientUpdated TeamServerClientUpdated;

        private const string UserAgentNameNetFramework = "JalsaTixAgent";
        private const string UserAgentNameNetCore = "TelrarioNetCoreAgent";

        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly Base64UrlSerializer _base64UrlSerializer;
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;

        public TeamServerClientFactory(ITeamServerHttpClientFactory httpClientFactory,
            Base64UrlSerializer base64UrlSerializer, 
            IConfiguration config, 
            IRuntimeUtil runtimeUtil)
        {
            _httpClientFactory = httpClientFactory;
            _base64UrlSerializer = base64UrlSerializer;
            _config = config;
            _runtimeUtil = runtimeUtil;

            _config.ConfigChanged += ConfigOnConfigChanged;
        }

        /// <inheritdoc />
        public ITeamServerClient Create()
        {
            // A new HttpClient is requested on every Create call, so base address, proxy and
            // certificate settings come from configuration at this point.
            var restClient = new global::RestEase.RestClient(_httpClientFactory.CreateHttpClient())
                {
                    RequestPathParamSerializer = _base64UrlSerializer
                };
            
            ITeamServerClient client = restClient.For<ITeamServerClient>();

            // The API key, Authorization and User-Agent values are fixed on the proxy here; the
            // RestEase interface is what turns them into request headers.
            client.ApiKey = _config.GetStringValue("api.api_key");

            client.Authorization = GetAuthorizationHeader();

            client.UserAgent = GetUserAgent();

            return client;
        }

        private string GetAuthorizationHeader()
        {
            string username = _config.GetStringValue("api.user_name");
            string serviceKey = _config.GetStringValue("api.service_key");

            return HttpUtil.CreateAuthKey(username, serviceKey);
        }

        private string GetUserAgent()
        {
            // The User-Agent is the runtime-specific name, a slash, then
            // VersionUtil.CurrentVersion; .NET Core selects the TelrarioNetCoreAgent name and any
            // other runtime the JalsaTixAgent name.
            var userAgentName = _runtimeUtil.NetCore ? UserAgentNameNetCore : UserAgentNameNetFramework;
            return $"{userAgentName}/{VersionUtil.CurrentVersion}";
        }

        private void ConfigOnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only the three keys that Create reads raise the event; a change to api.url or any
            // other key does not.
            if (e.ChangedValueKeys.Any(x => x == "api.api_key" || x == "api.user_name" || x == "api.service_key"))
            {
                OnTeamServerClientUpdated();
            }
        }

        /// <summary>
        /// Fires the TeamServerClientUpdated event.
        /// </summary>
        protected virtual void OnTeamServerClientUpdated()
        {
            TeamServerClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
