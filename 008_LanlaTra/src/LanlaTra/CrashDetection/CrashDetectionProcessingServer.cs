using System;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Processing;

namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// Separate processing server meant to perform synchronous tasks to get 
    /// crash detection started and running as soon as possible.  
    /// </summary>
    public class CrashDetectionProcessingServer : IProcessingServer
    {
        private readonly IPidFileManager _pidFileManager;

        /// <inheritdoc />
        public string Name => nameof(CrashDetectionProcessingServer);

        public CrashDetectionProcessingServer(IPidFileManager pidFileManager)
        {
            _pidFileManager = pidFileManager;
        }

        /// <inheritdoc />
        public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
        {
            PidFileInfo[] orphanedPidFiles;
            try
            {
                // Detecting orphaned pid files should be done first in order
                // to catch cases where the process is very short-lived.
                // If the pid file was created second, it would have the same
                // lifespan as the process and could never have been detected
                // by another process.

                orphanedPidFiles = _pidFileManager.DetectOrphanedPidFiles();

                _pidFileManager.CreatPidFile();

                _pidFileManager.LogOrphanedPidFiles(orphanedPidFiles);

                // Task.Delay(-1) waits until cancellation, so the pid file lives as long as this
                // server runs; cancellation throws TaskCanceledException out of this method.
                await Task.Delay(-1, cancellationToken);
            }
            finally
            {
                // Runs on cancellation and on any failure, even one thrown before the pid file was
                // created; DeletePidFile returns early when no stream is open.
                _pidFileManager.DeletePidFile();
            }
        }
    }
}
