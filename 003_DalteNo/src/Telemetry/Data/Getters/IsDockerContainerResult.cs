/*
 * Four-state answer where Unknown is zero and therefore the default; Error is kept apart from
 * False.
 */
namespace DalteNo.Telemetry.Data.Getters
{
	public enum IsDockerContainerResult
	{
		Unknown,
		True,
		False,
		Error,
	}
}
