/*
 * Lists the process host kinds: the IIS worker process w3wp, out of process, or IIS Express.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    public enum ProcessHostResult
    {
        W3wp, OutOfProcess, IisExpress
    }
}
