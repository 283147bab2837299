/*
 * Builds RestEase clients for the server and signals when their credentials go stale. Create asks
 * the HTTP client factory for a fresh HttpClient and wraps it in a RestClient whose path
 * parameters go through the injected serializer. It then generates the ITeamServerClient
 * implementation and sets the API key, authorization and user agent from configuration as it
 * stands at that moment. The constructor subscribes to configuration changes, and a change to any
 * of the three credential keys raises TeamServerClientUpdated. The factory rebuilds nothing
 * itself, so clients already created keep their old values until Create is called again.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using Telrario.TeamServer4.RestEase;
using RestEase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public class TeamServerClientFactory : ITeamServerClientFactory
    {
        private const string DOTNET_AGENT_NET_CORE = "TelrarioNetCoreAgent";
        private const string DOTNET_AGENT_NET_FRAMEWORK = "JalsaTixAgent";

        public event TeamServerClientUpdated TeamServerClientUpdated;

        private readonly ITeamServerHttpClientFactory httpClientFactory;
        private readonly Base64UrlSerializer base64UrlSerializer;
        private readonly Common.Configurations.IConfiguration config;
        private readonly Common.Utilities.IRuntimeUtil runtimeUtil;

        public TeamServerClientFactory(ITeamServerHttpClientFactory httpClientFactory, Base64UrlSerializer base64UrlSerializer, Common.Configurations.IConfiguration config, Common.Utilities.IRuntimeUtil runtimeUtil)
        {
            this.httpClientFactory = httpClientFactory;
            this.base64UrlSerializer = base64UrlSerializer;
            this.config = config;
            this.runtimeUtil = runtimeUtil;
            this.config.ConfigChanged += Config_ConfigChanged;
        }

        public ITeamServerClient Create()
        {
            RestClient restClient = new RestClient(httpClientFactory.CreateHttpClient())
            {
                RequestPathParamSerializer = base64UrlSerializer
            };
            ITeamServerClient client = restClient.For<ITeamServerClient>();

            client.ApiKey = config.GetStringValue("api.api_key");

            // Authorization is built from the user name and service key through
            // HttpUtil.CreateAuthKey, separately from the API key set above.
            client.Authorization = GetAuthorization();
            client.UserAgent = GetUserAgent();
            return client;
        }

        private string GetAuthorization()
        {
            string username = config.GetStringValue("api.user_name");
            string serviceKey = config.GetStringValue("api.service_key");
            return HttpUtil.CreateAuthKey(username, serviceKey);
        }

        private string GetUserAgent()
        {
            // Yields for example "JalsaTixAgent/" followed by the current agent
            // version.
            string agentString = runtimeUtil.NetCore ? DOTNET_AGENT_NET_CORE : DOTNET_AGENT_NET_FRAMEWORK;
            // The runtime flag picks the agent name, and the current version goes after the slash.
            string version = VersionUtil.CurrentVersion.ToString();
            return $"{agentString}/{version}";
        }

        private void Config_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            List<string> keys = e.ChangedValueKeys;
            // Only exact matches on these three keys count. Other api.* keys such as api.url do
            // not raise this event, although the HTTP client factory reads api.url.
            bool changed = keys.Any(key => key == "api.api_key" || key == "api.user_name" || key == "api.service_key");
            if (changed)
            {
                OnTeamServerClientUpdated();
            }
        }

        protected virtual void OnTeamServerClientUpdated()
        {
            // The null-conditional call does nothing when there are no subscribers.
            TeamServerClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
