/*
 * Builds a RequestLogger per HttpClient, handing each the shared log adapter and a flag for
 * logging failed request bodies. The flag is read from configuration at construction and re-read
 * whenever a config change lists its key; Dispose unsubscribes from that event.
 */
using System;
using System.Net.Http;
using DalteNo.Configurations;

namespace Telrario.TeamServer.Logs
{
    public class RequestLoggerFactory : IDisposable
    {
        private readonly IConfiguration _config;

        private readonly ITeamServerRequestLog _logAdapter;

        private bool _shouldRequestBodiesBeLogged;

        public RequestLoggerFactory(IConfiguration config, ITeamServerRequestLog logAdapter)
        {
            _config = config;

            _logAdapter = logAdapter;

            _config.ConfigChanged += this.ConfigChanged;

            _shouldRequestBodiesBeLogged = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
        }

        public RequestLogger Create(HttpClient httpClient)
        {
            // The flag is passed by value, so config changes after this call don't reach loggers
            // already created.
            return new RequestLogger(_logAdapter, httpClient, _shouldRequestBodiesBeLogged);
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("agent.dotnet.debug.log_failed_teamserver_request_bodies"))
            {
                _shouldRequestBodiesBeLogged = _config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= this.ConfigChanged;
        }
    }
}
