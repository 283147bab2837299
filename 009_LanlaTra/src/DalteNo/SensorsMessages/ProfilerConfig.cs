/*
 * Builds the profiler's XML configuration: a config element holding a settings array of name/value
 * entries. Each public method starts from an empty settings list. When its source is non-null, it
 * adds one agent.logger.level entry, then serializes the result to a string through XmlUtils. A
 * null source gives a config whose settings list is empty.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Utilities;
using System.Xml.Serialization;
using DalteNo.TeamServerMessages;

namespace DalteNo.SensorsMessages
{
    [XmlType("config")]
    public class ProfilerConfig
    {
        [XmlArray("settings")]
        public List<ConfigSetting> Settings { get; set; }
    }

    public static class ProfilerConfigUtil
    {
        /// <summary>
        /// Retrieve the ProfilerConfig/ConfigSetting settings from IConfiguration
        /// </summary>
        public static string GetTeamServerConfigXmlForProfiler(IConfiguration config)
        {
            ProfilerConfig profilerConfig = new ProfilerConfig
            {
                Settings = new List<ConfigSetting>()
            };

            if (config != null)
            {
                // The value is taken exactly as the configuration lookup returns it for the same
                // key.
                profilerConfig.Settings.Add(new ConfigSetting
                {
                    Name = "agent.logger.level",
                    Value = config.GetStringValue("agent.logger.level")
                });
            }

            return XmlUtils.XmlSerializeToString(profilerConfig);
        }


        /// <summary>
        /// Gives the same output shape as the IConfiguration overload, but the level comes from the
        /// feature config's LogLevel, converted with ToString.
        /// </summary>
        public static string GetTeamServerConfigXmlForProfiler(ServerFeatureConfig featureConfig)
        {
            var profilerConfig = BuildProfilerConfig(featureConfig);
            return XmlUtils.XmlSerializeToString(profilerConfig);
        }

        private static ProfilerConfig BuildProfilerConfig(ServerFeatureConfig featureConfig)
        {
            var profilerConfig = new ProfilerConfig
            {
                Settings = new List<ConfigSetting>()
            };

            if (featureConfig != null)
            {
                profilerConfig.Settings.Add(new ConfigSetting
                {
                    Name = "agent.logger.level",
                    Value = featureConfig.Features.LogLevel.ToString()
                });

            }

            return profilerConfig;
        }
    }
}
