/*
 * Reports OWIN hosting as a fixed value that is always false.
 */
namespace LanlaTra.Telemetry.Getters
{
	public class IsOwinHostedGetter : IIsOwinHostedGetter
	{
		public bool IsOwinHosted { get; } = false;
	}
}
