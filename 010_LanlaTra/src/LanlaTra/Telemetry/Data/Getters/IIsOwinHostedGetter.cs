/*
 * Reports whether the application is hosted on OWIN.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IIsOwinHostedGetter
    {
        bool IsOwinHosted { get; }
    }
}
