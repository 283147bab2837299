/*
 * Declares the configuration contract: typed lookups of a named value, each optionally given
 * server Features and app creation settings, a change event, checks that compare current and new
 * Features or settings, and calls to list keys, publish updated values and get a config version
 * from server and app version numbers, both defaulting to zero.
 */
using System;
using System.Collections.Generic;

using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
	public interface IConfig
	{
		event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

		string GetStringValue(
			string name,
			Features features = null,
			AppCreationSettings appSettings = null);

		int GetIntValue(
			string name,
			Features features = null,
			AppCreationSettings appSettings = null);

		bool GetBoolValue(
			string name,
			Features features = null,
			AppCreationSettings appSettings = null);

		string[] GetStringArrayValue(
			string name,
			Features features = null,
			AppCreationSettings appSettings = null);

		void StartMonitoringForChanges();

		void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures);

		void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings);

		HashSet<string> GetKeys();

		void PublishConfigUpdate(SerializableDictionary<string, string> values);

		int GetConfigVersion(int serverVersion = 0, int appVersion = 0);

	}
}
