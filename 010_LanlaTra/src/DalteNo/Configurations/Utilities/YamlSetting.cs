/*
 * Adds YAML line and column positions to a setting; its value starts null.
 */
namespace DalteNo.Configurations.Utilities
{
	public class YamlSetting : ConfigSetting
	{
		public int Line { get; set; }
		public int KeyColumn { get; set; }
		public int ValueColumn { get; set; }

		public YamlSetting(string key) : base(key, null)
		{
		}
	}
}
