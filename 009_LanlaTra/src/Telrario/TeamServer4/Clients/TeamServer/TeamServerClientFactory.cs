/*
 * Builds RestEase clients for the server API and tells listeners when clients already built are
 * out of date. Create gets an HttpClient from the HTTP client factory and sets the path
 * serializer. It then sets the API key, authorization and user agent from configuration as they
 * are at that moment. A change to a credential key in configuration raises
 * TeamServerClientUpdated, and so does HttpClientUpdated from the HTTP client factory. Clients
 * keep the values they were given, so listeners must call Create again to pick up a change.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using Telrario.TeamServer4.Http;
using Telrario.TeamServer4.Logs;
using Telrario.TeamServer4.RestEase;
using RestEase;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Telrario.TeamServer4.Clients.TeamServer
{
    public class TeamServerClientFactory : ITeamServerClientFactory
    {
        private const string FrameworkAgentName = "JalsaTixAgent";
        private const string CoreAgentName = "TelrarioNetCoreAgent";

        private readonly ITeamServerHttpClientFactory _httpClientFactory;
        private readonly Telrario.TeamServer4.RestEase.Base64UrlSerializer _base64UrlSerializer;
        private readonly DalteNo.Configurations.IConfiguration _config;
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;

        public event TeamServerClientUpdated TeamServerClientUpdated;

        public TeamServerClientFactory(ITeamServerHttpClientFactory httpClientFactory,
            Telrario.TeamServer4.RestEase.Base64UrlSerializer base64UrlSerializer,
            DalteNo.Configurations.IConfiguration config,
            DalteNo.Utilities.IRuntimeUtil runtimeUtil)
        {
            _httpClientFactory = httpClientFactory;
            _base64UrlSerializer = base64UrlSerializer;
            _config = config;
            _runtimeUtil = runtimeUtil;
            _config.ConfigChanged += OnConfigChanged;
            // Passes the inner event on, so one event covers both credential and connection
            // changes; the inner sender and args are dropped.
            _httpClientFactory.HttpClientUpdated += (sender, args) => OnTeamServerClientUpdated();
        }

        public ITeamServerClient Create()
        {
            // Path parameters go through the Base64Url serializer instead of the RestEase default.
            ITeamServerClient client = new global::RestEase.RestClient(httpClient: _httpClientFactory.CreateHttpClient())
            {
                RequestPathParamSerializer = _base64UrlSerializer
            }.For<ITeamServerClient>();
            // These three header values are read only once, here; a later configuration change
            // does not touch this client, it only raises the event.
            client.ApiKey = _config.GetStringValue("api.api_key");
            client.Authorization = CreateAuthorization();
            client.UserAgent = CreateUserAgent();
            return client;
        }

        private string CreateAuthorization()
        {
            string userName = _config.GetStringValue("api.user_name");
            string serviceKey = _config.GetStringValue("api.service_key");
            return HttpUtil.CreateAuthKey(userName, serviceKey);
        }

        private string CreateUserAgent()
        {
            // Example: on .NET Core with version 1.2.3 this gives "TelrarioNetCoreAgent/1.2.3".
            return (_runtimeUtil.NetCore ? CoreAgentName : FrameworkAgentName)
                + "/" + VersionUtil.CurrentVersion;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs args)
        {
            // Only the three keys that feed ApiKey and Authorization raise the event; api.url and
            // certificate changes are signalled by the HTTP client factory and passed on above.
            if (args.ChangedValueKeys.Any(key => key == "api.api_key"
                || key == "api.user_name"
                || key == "api.service_key"))
            {
                OnTeamServerClientUpdated();
            }
        }

        /// <summary>
        /// Virtual so subclasses can change how the event is raised; the null-conditional call
        /// skips it when there are no subscribers.
        /// </summary>
        protected virtual void OnTeamServerClientUpdated()
        {
            TeamServerClientUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
