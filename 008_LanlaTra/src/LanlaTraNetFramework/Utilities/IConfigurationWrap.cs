/*
 * Exposes an AppSettingsSection through an interface rather than through static configuration
 * access.
 */
using System.Configuration;


namespace LanlaTraNetFramework.Utilities
{
	public interface IConfigurationWrap
	{
		AppSettingsSection AppSettings { get; }
	}
}
