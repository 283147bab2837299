using System.Configuration;

// ReSharper disable once CheckNamespace
namespace DalteNo.Wrappers
{
	public interface IConfigurationWrap
	{
		/// <summary>
		/// Exposes the appSettings section so tests can supply settings.
		/// </summary>
		AppSettingsSection AppSettings { get; }
	}
}
