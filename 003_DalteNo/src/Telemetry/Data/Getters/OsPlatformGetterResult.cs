/*
 * Detected operating system family; Unknown is zero and therefore the default value.
 */
namespace DalteNo.Telemetry.Data.Getters
{
	public enum OsPlatformGetterResult
	{
		Unknown,
		Windows,
		Linux,
		OSX,
	}
}
