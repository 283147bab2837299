/*
 * Kinds of background jobs, explicitly numbered from None at zero through nine.
 */
namespace LanlaTra.Sensors
{
    /// <summary>
    /// Types of activity captured by the BackgroundActivityServiceClient.
    /// </summary>
    public enum SensorBackgroundJobType
    {
        /// <summary>
        /// None is zero, so an unset value reads as None.
        /// </summary>
        None                    = 0,
        MessageQueue            = 1,
        SendApplicationActivity = 2,
        CleanupSampling         = 3,
        ConfigUpdateCheck       = 4,
        GetLibrariesFromProfiler = 5,
        SendApplicationUpdate = 6,
        SendPossibleSecurityControls = 7,
        SendRemoteStatus = 8,
        SendServerActivity = 9,
    }
}
