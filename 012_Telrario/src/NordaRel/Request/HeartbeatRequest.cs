/*
 * Defines an empty heartbeat request that carries no data.
 */
namespace NordaRel.Request
{
	public class HeartbeatRequest
	{
		public HeartbeatRequest()
		{
		}
	}
}
