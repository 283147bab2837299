namespace LanlaTra.Logs.Upkeep
{
    /// <summary>
    /// Picks the logs of a group that are old enough to be removed.
    /// </summary>
    public interface IAgeDecider : ICriteriaDecider
    {
    }
}
