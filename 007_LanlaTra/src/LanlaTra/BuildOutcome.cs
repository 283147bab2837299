/*
 * Result of a host build: success, initialization attempt, and host.
 */
namespace LanlaTra;

public class BuildOutcome<T> where T : IBaseTelrarioHost
{
    public bool Success { get; init; }
    public bool InitializationAttempted { get; init; }
    public T? Host { get; init; }
}
