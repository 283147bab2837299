/*
 * Groups the server info, supplemental data and application info for one host environment; the
 * references are fixed at construction, though ServerStartReporter later sets FeatureConfig on the
 * shared ServerInfo object.
 */
using DalteNo.TeamServerMessages.ServerSupplementalData;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra.Startup.Platform
{
	public class SensorsEnvironment : ISensorsEnvironment
	{
		public IRequestServerInfo ServerInfo { get; }
		public SensorsApplicationInfo AppInfo { get; }
		public ServerSupplementalData SupplementalData { get; }

		public SensorsEnvironment(IRequestServerInfo serverInfo, ServerSupplementalData supplementalData, SensorsApplicationInfo appInfo)
		{
			ServerInfo = serverInfo;
			SupplementalData = supplementalData;
			AppInfo = appInfo;
		}
	}

}
