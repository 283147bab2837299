/*
 * Creates IUniqueIdGetter instances through one parameterless Create method.
 */
namespace DalteNo.Telemetry.Data.Getters
{
	public interface IUniqueIdGetterFactory
	{
		IUniqueIdGetter Create();
	}
}
