/*
 * Enum recording where a configuration value was found, or NotFound.
 */
namespace DalteNo.CommonConfig.Providers
{
	public enum ConfigOrigin
	{
		NotFound,
		DefaultLocation,
		NetCoreFallback,
		EnvironmentVariable
	}
}
