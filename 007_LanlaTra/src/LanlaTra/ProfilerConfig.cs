/*
 * XML-serializable shape of profiler settings: a config element holding a settings list of setting
 * elements, each with name and value attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LanlaTra
{
    [XmlType("config")]
    public class ProfilerConfig
    {
        [XmlArray("settings")]
        public List<ConfigSetting> Settings { get; set; }
    }

    [XmlType("setting")]
    public class ConfigSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
