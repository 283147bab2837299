using System;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// The intended order is CreatPidFile, then DetectOrphanedPidFiles, then LogOrphanedPidFiles,
    /// and DeletePidFile on shutdown.
    /// </summary>
    public interface IPidFileManager
    {
        /// <summary>
        /// Opens the PID file for the current process and writes to it with basic detection date. Keeps the file open in exclusive mode for the lifetime of the process. See <see cref="DeletePidFile"/>.
        /// </summary>
        void CreatPidFile();

        /// <summary>
        /// Safely deletes the PID file again on process exit. If the file does not exist or the file was previously open and locked, this is simple noop.
        /// </summary>
        void DeletePidFile();

        /// <summary>
        /// Detects orphaned PID files. These are PID files that existed when the current process was started, indicating a prior process may have crashed or experienced an error and did not clean up. An attempt is made to read the contents of the file, then to delete it silently for clean up.
        /// </summary>
        PidFileInfo[] DetectOrphanedPidFiles();
        /// <summary>
        /// Writes one warning for each file, using the stored process ID and creation time.
        /// </summary>
        void LogOrphanedPidFiles(PidFileInfo[] orphanedPidFiles);
    }

    /// <summary>
    /// FilePath is the location of the file when it was found. The file itself may already have
    /// been deleted.
    /// </summary>
    public class PidFileInfo
    {
        public string FilePath { get; set; }
        public PidFileModel Data { get; set; }
    }

    public class PidFileModel
    {
        /// <summary>
        /// Written at creation in local time with its offset, and converted to local time again
        /// after reading.
        /// </summary>
        public DateTimeOffset FileCreateTime { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
    }
}
