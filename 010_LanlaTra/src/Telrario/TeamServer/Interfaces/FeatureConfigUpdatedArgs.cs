/*
 * Event payload holding the server feature configuration before and after an update, each stored
 * as given and read-only afterwards.
 */
using System;
using DalteNo.TeamServerMessages;

namespace Telrario.TeamServer.Interfaces
{
	public class FeatureConfigUpdatedArgs : EventArgs
	{
		public ServerFeatureConfig OldFeatureConfig { get; }
		public ServerFeatureConfig NewFeatureConfig { get; }

		public FeatureConfigUpdatedArgs(ServerFeatureConfig oldFeatureConfig, ServerFeatureConfig newFeatureConfig)
		{
			OldFeatureConfig = oldFeatureConfig;
			NewFeatureConfig = newFeatureConfig;
		}
	}
}
