/*
 * Builds the XML settings document handed to the profiler, holding the agent logger level. Both
 * entry points build a ProfilerConfig whose Settings list starts empty and get at most one entry,
 * then pass it to XmlUtils.XmlSerializeToString; one reads the level from local configuration, the
 * other from the server feature configuration.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Xml.Serialization;

#nullable enable

namespace DalteNo.SensorsMessages
{
	[XmlType("setting")]
	public class ConfigSetting
	{
		[XmlAttribute("name")]
		public string? Name { get; set; }

		[XmlAttribute("value")]
		public string? Value { get; set; }
	}

	[XmlType("config")]
	public class ProfilerConfig
	{
		/// <summary>
		/// Serialized as a settings element whose children carry the setting element name of
		/// ConfigSetting.
		/// </summary>
		[XmlArray("settings")]
		public List<ConfigSetting>? Settings { get; set; }
	}

	public static class ProfilerConfigUtil
	{
		public static string GetTeamServerConfigXmlForProfiler(IConfiguration config)
		{
			ProfilerConfig profilerConfig = new ProfilerConfig();
			profilerConfig.Settings = new List<ConfigSetting>();
			// A null configuration still yields a document, with an empty settings list.
			if (config != null)
			{
				profilerConfig.Settings.Add
				(
					new ConfigSetting
					{
						Name = "agent.logger.level",
						Value = config.GetStringValue("agent.logger.level")
					}
				);
			}

			return XmlUtils.XmlSerializeToString(profilerConfig);
		}

		public static string GetTeamServerConfigXmlForProfiler(ServerFeatureConfig featureConfig)
		{
			return XmlUtils.XmlSerializeToString(CreateProfilerConfig(featureConfig));
		}

		private static ProfilerConfig CreateProfilerConfig(ServerFeatureConfig featureConfig)
		{
			ProfilerConfig profilerConfig = new ProfilerConfig();
			profilerConfig.Settings = new List<ConfigSetting>();
			// With no feature configuration the document has no settings, matching the null-config
			// case of the other overload.
			if (featureConfig != null)
			{
				profilerConfig.Settings.Add
				(
					new ConfigSetting
					{
						Name = "agent.logger.level",
						Value = featureConfig.Features.LogLevel.ToString()
					}
				);
			}
			return profilerConfig;
		}
	}
}
