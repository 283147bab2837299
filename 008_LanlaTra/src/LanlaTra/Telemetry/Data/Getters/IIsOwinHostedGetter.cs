/*
 * Exposes, as a bool, whether the app is hosted by OWIN.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IIsOwinHostedGetter
    {
        bool IsOwinHosted { get; }
    }
}
