namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// How the requests were processed, eg. W3WP, IIS Express or something else
    /// </summary>
    public enum ProcessHostResult
    {
        /// <summary>
        /// Values are fixed, so they stay the same when reported as numbers.
        /// </summary>
        W3wp = 0,
        OutOfProcess = 1,
        IisExpress = 2,
    }
}
