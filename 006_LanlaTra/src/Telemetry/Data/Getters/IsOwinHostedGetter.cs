namespace LanlaTra.Telemetry.Data.Getters
{
    /// <summary>
    /// Always reports not hosted under OWIN.
    /// </summary>
    public class IsOwinHostedGetter : IIsOwinHostedGetter
    {
        /// <remarks>
        /// This is a stub
        /// </remarks>
        public bool IsOwinHosted => false;
    }
}
