/*
 * XML element named setting that stores one name/value pair as attributes, not as child elements.
 */
using System.Xml.Serialization;

namespace DalteNo.SensorsMessages
{
    [XmlType("setting")]
    public class ConfigSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }
}
