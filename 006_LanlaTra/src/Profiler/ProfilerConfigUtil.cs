/*
 * Builds a compact XML fragment of settings for the native profiler; the only setting added is the
 * agent log level read from configuration. The XmlType and XmlArray attributes name the same
 * elements, but the string is built with LINQ to XML, not XmlSerializer.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using DalteNo.Configurations;

namespace LanlaTra.Profiler
{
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
            var profilerConfig = new ProfilerConfig
            {
                Settings = new List<ConfigSetting>()
            };

            // With a null configuration the result is just '<config><settings /></config>'.
            if (!(config is null))
            {
                profilerConfig.Settings.Add(new ConfigSetting
                {
                    Name = "agent.logger.level",
                    Value = config.GetStringValue("agent.logger.level")
                });
            }

            var xElements = profilerConfig.Settings.Select(setting =>
                new XElement("setting", new XAttribute("name", setting.Name), setting.Value == null ? null : new XAttribute("value", setting.Value)));
                
            var xDocument = new XDocument(
                new XElement("config",
                    new XElement("settings", xElements)));

            return xDocument.ToString(SaveOptions.DisableFormatting);
        }
    }
}
