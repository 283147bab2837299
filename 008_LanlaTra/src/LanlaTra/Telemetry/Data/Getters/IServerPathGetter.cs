/*
 * Exposes the server path as a read-only string.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public interface IServerPathGetter
    {
        string ServerPath { get; }
    }
}
