/*
 * Exposes the server path as a string for telemetry.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IServerPathGetter
    {
        string ServerPath { get; }
    }
}
