/*
 * Three-state answer to a container check; Unknown is member zero, so it is the default.
 */
namespace DalteNo.Telemetry.Getters
{
	public enum IsDockerContainerResult
	{
		Unknown,
		True,
		False
	}
}
