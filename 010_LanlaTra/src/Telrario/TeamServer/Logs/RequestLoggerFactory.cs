/*
 * Creates RequestLogger instances that share one log adapter and receive the current setting for
 * logging failed request bodies. A ConfigChanged handler refreshes that setting, so only loggers
 * created afterwards see the new value. Dispose removes the handler.
 */
using System.Net.Http;
using DalteNo.Configurations;

namespace Telrario.TeamServer.Logs
{
	// ReSharper disable once IdentifierTypo
	// ReSharper disable once InconsistentNaming
	public class RequestLoggerFactory : System.IDisposable
	{
		private readonly IConfiguration _config;
		private readonly ITeamServerRequestLog _logAdapter;
		/// <summary>
		/// This is not readonly because ConfigChanged rewrites it after construction.
		/// </summary>
		private bool _shouldRequestBodiesBeLogged;

		public RequestLoggerFactory(IConfiguration config, ITeamServerRequestLog logAdapter)
		{
			_config = config;
			_logAdapter = logAdapter;
			_config.ConfigChanged += ConfigChanged;
			_shouldRequestBodiesBeLogged = config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
		}

		public RequestLogger Create(HttpClient httpClient)
		{
			return new RequestLogger(_logAdapter, httpClient, _shouldRequestBodiesBeLogged);
		}

		private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// Changes to other keys leave the cached value alone.
			if (e.ChangedValueKeys.Contains("agent.dotnet.debug.log_failed_teamserver_request_bodies"))
			{
				_shouldRequestBodiesBeLogged = _config.GetBoolValue("agent.dotnet.debug.log_failed_teamserver_request_bodies");
			}
		}

		public void Dispose()
		{
			_config.ConfigChanged -= ConfigChanged;
		}
	}
}
