using DalteNo.Configurations;

namespace DalteNo.CommonConfig.Constants
{
	// ReSharper disable InconsistentNaming
	// ReSharper disable MemberCanBePrivate.Global
	[ConfigurationKeysDefinition]
	public static class ConfigKeys
	{
		/// <summary>
		/// Key for the agent's master enable setting.
		/// </summary>
		public const string enable = "enable";
	}
	// ReSharper restore MemberCanBePrivate.Global
	// ReSharper restore InconsistentNaming
}
