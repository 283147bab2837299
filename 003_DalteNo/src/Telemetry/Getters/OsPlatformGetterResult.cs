/*
 * Operating system family reported by a getter; Unknown is member zero, so it is the default.
 */
namespace DalteNo.Telemetry.Getters
{
	public enum OsPlatformGetterResult
	{
		Unknown,
		Windows,
		Linux,
		OSX
	}
}
