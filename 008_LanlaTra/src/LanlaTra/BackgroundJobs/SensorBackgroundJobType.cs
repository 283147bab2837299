namespace LanlaTra.BackgroundJobs
{
    public enum SensorBackgroundJobType
    {
        None,
        CleanupSampling,
        GetLibrariesFromProfiler,
        SendPossibleSecurityControls,
        SendRemoteStatus,
        SendServerActivity,
        SendBackgroundFindingsJob,
        SendApplicationInventory,
        SendLibraryUsageReport
    }
}
