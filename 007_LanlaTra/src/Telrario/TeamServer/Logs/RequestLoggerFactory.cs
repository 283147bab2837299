/*
 * Hands out request loggers carrying a flag for logging failed request bodies, keeping that flag
 * in step with configuration by subscribing to change events at construction and unsubscribing on
 * dispose.
 */
using System;
using System.Linq;
using System.Net.Http;
using DalteNo.Configurations;

namespace Telrario.TeamServer.Logs
{
    public class RequestLoggerFactory : IDisposable
    {
        private const string LogFailedRequestBodiesKey = "agent.dotnet.debug.log_failed_teamserver_request_bodies";

        private readonly IConfiguration _config;
        private readonly ITeamServerRequestLog _logAdapter;
        /// <summary>
        /// Set once here and re-read only when a change event lists the key; loggers created
        /// earlier keep the value they received.
        /// </summary>
        private bool _shouldRequestBodiesBeLogged;
        public RequestLoggerFactory(IConfiguration config, ITeamServerRequestLog logAdapter)
        {
            _config = config;
            _logAdapter = logAdapter;
            _config.ConfigChanged += ConfigChanged;
            _shouldRequestBodiesBeLogged = config.GetBoolValue(LogFailedRequestBodiesKey);
        }

        public RequestLogger Create(HttpClient httpClient)
        {
            return new RequestLogger(_logAdapter, httpClient, _shouldRequestBodiesBeLogged);
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains(LogFailedRequestBodiesKey))
            {
                _shouldRequestBodiesBeLogged = _config.GetBoolValue(LogFailedRequestBodiesKey);
            }
        }

        public void Dispose()
        {
            // Detaches the handler so configuration stops calling into a disposed factory.
            _config.ConfigChanged -= ConfigChanged;
        }
    }
}
