/*
 * Builds the compact XML settings block sent to the profiler, which at present holds only the
 * agent logger level read from configuration. The XML is built with LINQ to XML, so the XmlType
 * and XmlArray attributes on the two model classes do not shape this output.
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
			var xmlDocument = new ProfilerConfig
			{
				Settings = new List<ConfigSetting>()
			};

			if (config != null)
			{
				xmlDocument.Settings.Add(new ConfigSetting
				{
					Name = "agent.logger.level",
					Value = config.GetStringValue("agent.logger.level")
				});
			}

			// XElement ignores null content, so a setting whose value is null is written without a
			// value attribute. A null config yields just an empty settings element inside config.
			var xNode =	new XDocument(
				new XElement("config",
					new XElement("settings",
						from setting in xmlDocument.Settings
						select new XElement("setting",
							new XAttribute("name", setting.Name),
							setting.Value == null ? null : new XAttribute("value", setting.Value)
						)
					)
				)
			);

			return xNode.ToString(SaveOptions.DisableFormatting);
		}
	}
}
