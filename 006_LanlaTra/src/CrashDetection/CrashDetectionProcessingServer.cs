using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;

namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// Processing server that detects whether earlier host processes crashed.
    /// </summary>
    public class CrashDetectionProcessingServer: IProcessingServer
    {
        public CrashDetectionProcessingServer(IPidFileManager pidFileManager)
        {
            _pidFileManager = pidFileManager;
        }

        public string Name => "CrashDetectionProcessingServer";

        /// <summary>
        /// Creates this process's PID file first, so the orphan scan can skip it, and then scans
        /// for files left by other processes.
        /// </summary>
        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            _pidFileManager.CreatPidFile();

            var orphanedPidFiles = _pidFileManager.DetectOrphanedPidFiles();
            _pidFileManager.LogOrphanedPidFiles(orphanedPidFiles);

            try
            {
                // Keep the PID file in place until processing is cancelled,
                // then delete it so other processes do not treat it as orphaned.
                await Task.Delay(-1, cancellationToken);
            }
            finally
            {
                _pidFileManager.DeletePidFile();
            }
        }

        private readonly IPidFileManager _pidFileManager;
    }
}
