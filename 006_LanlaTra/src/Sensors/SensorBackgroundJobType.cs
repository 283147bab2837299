/*
 * Lists the kinds of background job in the sensors, and None, as the first member, is the default
 * value zero.
 */
namespace LanlaTra.Sensors 
{
    public enum SensorBackgroundJobType
    {
        None,
        MessageQueue,
        SendApplicationActivity,
        SendObservedRoutes,
        CleanupSampling,
        ConfigUpdateCheck,
        GetLibrariesFromProfiler,
        SendApplicationUpdate,
        SendPossibleSecurityControls,
        SendRemoteStatus,
        SendServerActivity,
        SendBackgroundFindingsJob
    }
}
