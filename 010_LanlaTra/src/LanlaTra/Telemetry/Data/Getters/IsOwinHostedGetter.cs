/*
 * Always reports the process as not OWIN-hosted.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public class IsOwinHostedGetter : IIsOwinHostedGetter
    {
        public bool IsOwinHosted => false;
    }
}
