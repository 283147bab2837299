/*
 * Builds the XML settings document sent to the profiler. The document is a "config" element
 * holding a "settings" list of "setting" entries, each with name and value attributes. One
 * overload reads the log level from an IConfiguration key; the other reads it from a server
 * feature config. Both produce an empty settings list when passed null, and both hand
 * serialization to XmlUtils.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// The XmlType names set the element names written for these types, including each list item
    /// inside "settings".
    /// </summary>
    [XmlType("setting")]
    public class ConfigSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }

    [XmlType("config")]
    public class ProfilerConfig
    {
        [XmlArray("settings")]
        public List<ConfigSetting> Settings { get; set; }
    }

    public static class ProfilerConfigUtil
    {
        public static string GetTeamServerConfigXmlForProfiler(IConfiguration config)
        {
            var c = new ProfilerConfig()
            {
                Settings = new List<ConfigSetting>(),
            };

            if (config != null)
            {
                c.Settings.Add(new ConfigSetting { Name = "agent.logger.level", Value = config.GetStringValue("agent.logger.level") });
            }

            return XmlUtils.XmlSerializeToString(c);
        }

        public static string GetTeamServerConfigXmlForProfiler(ServerFeatureConfig featureConfig)
        {
            return XmlUtils.XmlSerializeToString(CreateProfilerConfig(featureConfig));
        }

        private static ProfilerConfig CreateProfilerConfig(ServerFeatureConfig featureConfig)
        {
            var c = new ProfilerConfig()
            {
                Settings = new List<ConfigSetting>(),
            };

            if (featureConfig != null)
            {
                // A non-null featureConfig with null Features throws here. The level is written as
                // its ToString text.
                c.Settings.Add(new ConfigSetting { Name = "agent.logger.level", Value = featureConfig.Features.LogLevel.ToString() });
            }

            return c;
        }
    }
}
