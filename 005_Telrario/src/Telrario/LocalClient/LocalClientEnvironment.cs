using System;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using DalteNo.Wrappers;
using LanlaTra.Sensors;

namespace Telrario.LocalClient
{
	/// <summary>
	/// Bundles the server, supplemental and application details that are reported together for one
	/// application.
	/// </summary>
	public class LocalClientEnvironment : IDisposable
	{
		private bool _disposed;

		private readonly IConfiguration _config;
		private readonly IEnvironment _environment;
		private readonly SensorsInitState _sensorsInitState;

		public IRequestServerInfo ServerInfo { get; private set; }
		public IRequestApplicationInfo AppInfo { get; private set; }
		public ServerSupplementalData SupplementalData { get; private set; }

		/// <summary>
		/// Default Constructor
		/// </summary>
		/// <param name="serverInfo"></param>
		/// <param name="supplementalData"></param>
		/// <param name="config"></param>
		/// <param name="appInfo"></param>
		/// <param name="environment"></param>
		/// <param name="sensorsInitState"></param>
		public LocalClientEnvironment(IRequestServerInfo serverInfo,
			ServerSupplementalData supplementalData,
			IConfiguration config,
			AppInfo appInfo,
			IEnvironment environment,
			SensorsInitState sensorsInitState)
		{
			_config = config;
			_environment = environment;
			_sensorsInitState = sensorsInitState;

			ServerInfo = serverInfo;
			SupplementalData = supplementalData;
			// Application info is built here without feature overrides, so only base config values
			// apply.
			AppInfo = new LocalClientApplicationInfo(_config, _environment, appInfo);
		}

		#region Dispose Implementation

		/// <summary>
		/// Perform cleanup
		/// </summary>
		public void Dispose()
		{
			// Calling Dispose more than once is a no-op because of the _disposed flag.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Internal cleanup call
		/// </summary>
		/// <param name="disposing">true if called from dispose</param>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			// Nothing is released; this only records that disposal happened.
			_disposed = true;
		}
		#endregion
	}
}
