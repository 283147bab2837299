namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// Keeps a file per running agent process so that a later start finds the files of processes
    /// that ended without cleaning up. (Declared in 006's PidFileInfo.cs beside the older copies
    /// of PidFileInfo and PidFileModel, which stay out of the build.)
    /// </summary>
    public interface IPidFileManager
    {
        void CreatPidFile();

        void DeletePidFile();

        PidFileInfo[] DetectOrphanedPidFiles();

        void LogOrphanedPidFiles(PidFileInfo[] orphanedPidFiles);
    }
}
