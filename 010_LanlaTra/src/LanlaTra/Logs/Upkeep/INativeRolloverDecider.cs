namespace LanlaTra.Logs.Upkeep
{
    /// <summary>
    /// Picks the native (profiler) logs of a group that are past the number kept.
    /// </summary>
    public interface INativeRolloverDecider : ICriteriaDecider
    {
    }
}
