/*
 * Tracks the current process with a JSON file named after its process id, which stays open through
 * a stream from creation until DeletePidFile, and finds PID files that earlier processes left in
 * the same directory. CreatPidFile must run before DetectOrphanedPidFiles, because it sets
 * _pidFilePath and the scan skips that path, so the process never reports its own file; before
 * that call the path is null and every .pid file is scanned. Orphans that can be read and parsed
 * are deleted and returned, and LogOrphanedPidFiles writes one warning for each.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace LanlaTra.CrashDetection
{
    /// <inheritdoc/>
    public class PidFileManager : IPidFileManager
    {
        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IProcess _processWrap;
        private readonly IFile _fileWrap;
        private string _pidFilePath = null;
        /// <summary>
        /// Non-null only after CreatPidFile's open succeeded; DeletePidFile uses it to decide
        /// whether there is anything to clean up.
        /// </summary>
        private Stream _pidFileStream = null;

        public PidFileManager(ITelrarioDirectoryProvider directoryProvider, IProcess processWrap, IFile fileWrap)
        {
            _directoryProvider = directoryProvider;
            _processWrap = processWrap;
            _fileWrap = fileWrap;
        }

        /// <inheritdoc/>
        public void CreatPidFile()
        {
            // A second call while the stream is set throws InvalidOperationException instead of
            // opening the file again.
            if (_pidFileStream != null)
            {
                throw new InvalidOperationException("PID file is already open.");
            }

            if (!_fileWrap.DirectoryExists(this._directoryProvider.PidFileDirectory))
            {
                _fileWrap.CreateDirectory(this._directoryProvider.PidFileDirectory);
            }

            ProcessInfo currentProcess = this._processWrap.GetCurrentProcess();
            // For process id 4242 this yields 4242.pid inside the PID directory.
            _pidFilePath = Path.Combine(this._directoryProvider.PidFileDirectory, $"{currentProcess.Id}.pid");

            try
            {
                _pidFileStream = _fileWrap.OpenWrite(_pidFilePath);
            }
            catch (IOException)
            {
                // This can occur in unit tests because the PID file is never deleted.
                Logging.LogDebug($"PID file '{_pidFilePath}' could not be opened for writing and was likely locked previously by this process.");
                // The path stays set but the stream stays null, so DeletePidFile later only logs
                // that it skipped cleanup.
                return;
            }

            string pidFileJson = JsonUtil.SerializeObject(new PidFileModel()
            {
                FileCreateTime = DateTimeOffset.Now,
                ProcessId = currentProcess.Id,
                ProcessName = currentProcess.ProcessName
            });

            byte[] pidFileData = Encoding.UTF8.GetBytes(pidFileJson);

            try
            {
                _pidFileStream.Write(pidFileData, 0, pidFileData.Length);
                _pidFileStream.Flush();

                Logging.LogDebug(() => $"Wrote PID file '{_pidFilePath}'.");
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the stream stays open and the file stays in place
                // with whatever was written.
                Logging.LogWarning(() => $"Failed to write PID file '{_pidFilePath}' - {ex}");
            }
        }

        /// <inheritdoc/>
        public void DeletePidFile()
        {
            if (_pidFileStream != null)
            {
                // The stream is disposed before the existence check and the delete, so this
                // process no longer holds the file when deletion is tried.
                _pidFileStream.Dispose();

                if (!_fileWrap.Exists(_pidFilePath))
                {
                    Logging.LogWarning(() => $"PID file '{_pidFilePath}' did not exist and so could not be deleted.");
                    return;
                }

                try
                {
                    this._fileWrap.Delete(_pidFilePath);
                    Logging.LogDebug(() => $"Deleted PID file '{_pidFilePath}'.");
                }
                catch (Exception ex)
                {
                    Logging.LogWarning(() => $"Failed to delete PID file '{_pidFilePath}' - {ex}");
                }
            }
            else
            {
                Logging.LogDebug(() => $"Skipped cleaning up PID file '{_pidFilePath}' because the file is not open.");
            }
        }

        /// <inheritdoc/>
        public PidFileInfo[] DetectOrphanedPidFiles()
        {
            // Only files ending in .pid are considered, and the current process's own path is
            // filtered out by exact string comparison.
            string[] pidDirectoryFiles = this._fileWrap.GetFiles(this._directoryProvider.PidFileDirectory, "*.pid")
                .Where(i => i != _pidFilePath).ToArray();

            var orphanedPidFiles = new System.Collections.Generic.List<PidFileInfo>();

            foreach (string pidFilePath in pidDirectoryFiles)
            {
                string pidFileContents;
                PidFileModel pidFileObj;
                PidFileInfo orphanedPidFileInfo;

                // Unreadable files are skipped and left on disk; a denied access is logged at
                // debug level and other failures as warnings.
                try
                {
                    pidFileContents = this._fileWrap.ReadAllText(pidFilePath);
                }
                catch (UnauthorizedAccessException)
                {
                    Logging.LogDebug(() => $"Access was denied while attempting to read orphaned PID file '{pidFilePath}'.");
                    continue;
                }
                catch (Exception ex)
                {
                    Logging.LogWarning(() => $"Failed to read orphaned PID file '{pidFilePath}' - {ex}");
                    continue;
                }

                try
                {
                    pidFileObj = JsonUtil.DeserializeObject<PidFileModel>(pidFileContents);
                }
                catch (Exception ex)
                {
                    Logging.LogWarning(() => $"Failed to deserialize orphaned PID file '{pidFilePath}' - {ex}");
                    continue;
                }

                // Files whose contents fail to parse, or parse to null, are also left on disk and
                // not returned.
                if (pidFileObj == null)
                {
                    Logging.LogWarning(() => $"Failed to deserialize orphaned PID file '{pidFilePath}' to object (result was null.)");
                    continue;
                }

                orphanedPidFileInfo = new PidFileInfo() { FilePath = pidFilePath, Data = pidFileObj };

                try
                {
                    // A failed delete is logged, but the entry is still returned, so a later
                    // process may report the same file again.
                    this._fileWrap.Delete(pidFilePath);
                }
                catch (Exception ex)
                {
                    Logging.LogWarning(() => $"Failed to delete orphaned PID file '{pidFilePath}' - {ex}");
                }

                // The stored offset is converted to the local one before returning, so an entry
                // written at 10:00 +00:00 reads as 12:00 +02:00 on a host at UTC+2.
                orphanedPidFileInfo.Data.FileCreateTime = orphanedPidFileInfo.Data.FileCreateTime.ToLocalTime();
                orphanedPidFiles.Add(orphanedPidFileInfo);
            }

            return orphanedPidFiles.ToArray();
        }

        /// <inheritdoc/>
        public void LogOrphanedPidFiles(PidFileInfo[] orphanedPidFiles)
        {
            foreach (PidFileInfo pidFile in orphanedPidFiles)
            {
                Logging.LogWarning(() => $"Detected potential process crash - PID {pidFile.Data.ProcessId} (start time: {pidFile.Data.FileCreateTime})");
            }
        }
    }
}
