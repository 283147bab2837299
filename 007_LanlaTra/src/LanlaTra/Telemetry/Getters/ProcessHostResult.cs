namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// Represents the values for the <see cref="CurrentProcessGetter.ProcessHost"/> property.
    /// </summary>
    public enum ProcessHostResult
    {
        /// <summary>
        /// The default IIS process.
        /// </summary>
        W3wp = 0,
        /// <summary>
        /// W3wp is 0, so an unset value reads as W3wp.
        /// </summary>
        OutOfProcess = 1,
        IisExpress = 2,
    }
}
