namespace LanlaTra.Telemetry.Getters
{
    /// <summary>
    /// Returns if the application is hosted in owin.
    /// </summary>
    public interface IIsOwinHostedGetter
    {
        /// <summary>
        /// Read-only; this contract gives callers no way to set it.
        /// </summary>
        bool IsOwinHosted { get; }
    }
}
