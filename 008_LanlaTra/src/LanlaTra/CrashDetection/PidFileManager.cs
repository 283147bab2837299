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
    /// <summary>
    /// Handles creation and deletion of PID files to assist with crash detection
    /// </summary>
    public class PidFileManager : IPidFileManager
    {
        private readonly ITelrarioDirectoryProvider _directoryProvider;
        private readonly IProcessWrap _processWrap;
        private readonly IFileWrap _fileWrap;
        private string _pidFilePath;
        private Stream _pidFileStream;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="directoryProvider">
        /// Provides standardized Telrario directory path properties
        /// </param>
        /// <param name="processWrap">
        /// Wrapper meant to aid with testing and more direct use of the System.Diagnostics.Process class
        /// </param>
        /// <param name="fileWrap">
        /// Wrapper meant to aid with testing and more direct use of the System.IO.File class
        /// </param>
        public PidFileManager(
            ITelrarioDirectoryProvider directoryProvider,
            IProcessWrap processWrap,
            IFileWrap fileWrap)
        {
            _directoryProvider = directoryProvider;
            _processWrap = processWrap;
            _fileWrap = fileWrap;
        }

        /// <inheritdoc />
        public void CreatPidFile()
        {
            // Only one open pid file per instance; a second call throws rather than dropping the
            // first handle.
            if (_pidFileStream != null)
            {
                throw new InvalidOperationException("PID file is already open.");
            }

            // If the directory doesn't exist, create it
            if (!_fileWrap.DirectoryExists(_directoryProvider.PidFileDirectory))
            {
                _fileWrap.CreateDirectory(_directoryProvider.PidFileDirectory);
            }

            var processInfo = _processWrap.GetCurrentProcess();
            // The file is named after the process ID, e.g. PID 4312 gives "4312.pid" in
            // PidFileDirectory.
            _pidFilePath = Path.Combine(_directoryProvider.PidFileDirectory, $"{processInfo.Id}.pid");

            try
            {
                // The stream is held open until DeletePidFile disposes it.
                _pidFileStream = _fileWrap.OpenWrite(_pidFilePath);
            }
            catch (IOException) 
            {
                // If a pid file with this ID was created by this process before, 
                // for some reason, it is already open by this process.
                // No need writing to it again, just return.
                Logging.LogDebug($"PID file '{_pidFilePath}' could not be opened for writing and was likely locked previously by this process.");
                // _pidFileStream stays null here, so DeletePidFile will skip this file and leave
                // it on disk.
                return;
            }

            // FileCreateTime carries the local offset; DetectOrphanedPidFiles converts it back to
            // local time when read.
            var pidFileData = JsonUtil.SerializeObject(new PidFileModel
            {
                FileCreateTime = DateTimeOffset.Now,
                ProcessId = processInfo.Id,
                ProcessName = processInfo.ProcessName
            });

            var pidFileDataAsBytes = Encoding.UTF8.GetBytes(pidFileData);

            try
            {
                // A failed write is only logged; the stream stays open, so DeletePidFile still
                // closes and deletes the file.
                _pidFileStream.Write(pidFileDataAsBytes, 0, pidFileDataAsBytes.Length);
                _pidFileStream.Flush();

                Logging.LogDebug(() => $"Wrote PID file '{_pidFilePath}'.");
            }
            catch (Exception ex)
            {
                // This isn't a terribly consequential exception, this should never stop the agent from continuing execution
                Logging.GlobalLogger.Warn(ex, $"Failed to write PID file '{_pidFilePath}'");
            }
        }
        
        /// <inheritdoc />
        public void DeletePidFile()
        {
            // Also reached when CreatPidFile was never called or could not open the file;
            // _pidFilePath may then be null.
            if (_pidFileStream == null)
            {
                Logging.LogDebug(() => $"Skipped cleaning up PID file '{_pidFilePath}' because the file is not open.");
                return;
            }

            // The handle is released before the delete, since deleting a file this process still
            // holds open can fail.
            _pidFileStream.Dispose();

            if (!_fileWrap.Exists(_pidFilePath))
            {
                Logging.LogWarning($"PID file '{_pidFilePath}' did not exist and so could not be deleted.");
                return;
            }

            try
            {
                _fileWrap.Delete(_pidFilePath);

                Logging.LogDebug(() => $"Deleted PID file '{_pidFilePath}'.");
            }
            catch (Exception ex)
            {
                // This isn't a terribly consequential exception, this should never stop the agent from continuing execution
                Logging.GlobalLogger.Warn(ex, $"Failed to delete PID file '{_pidFilePath}'");
            }
        }
        
        /// <inheritdoc />
        public PidFileInfo[] DetectOrphanedPidFiles()
        {
            // This process's own file is excluded by path, but _pidFilePath is null until
            // CreatPidFile runs, which is why detection has to come first. No matching files, or no
            // PID file folder yet (CreatPidFile creates it), gives an empty array.
            if (!_fileWrap.DirectoryExists(_directoryProvider.PidFileDirectory))
            {
                return Array.Empty<PidFileInfo>();
            }

            var foundPidFilePaths = _fileWrap
                .GetFiles(_directoryProvider.PidFileDirectory, "*.pid")
                .Where(i => i != _pidFilePath)
                .ToArray();

            var orphanedPidFiles = new System.Collections.Generic.List<PidFileInfo>();

            foreach (var pidFilePath in foundPidFilePaths)
            {
                string serializedPidFileData;

                try
                {
                    serializedPidFileData = _fileWrap.ReadAllText(pidFilePath);
                }
                catch (UnauthorizedAccessException)
                {
                    Logging.LogDebug(() => $"Access was denied while attempting to read orphaned PID file '{pidFilePath}'.");
                    // Unreadable files are neither reported nor deleted, so a later scan will try
                    // them again.
                    continue;
                }
                catch (Exception ex)
                {
                    // This isn't a terribly consequential exception, this should never stop the agent from continuing execution
                    Logging.GlobalLogger.Warn(ex, $"Failed to read orphaned PID file '{pidFilePath}'");
                    continue;
                }

                PidFileModel pidFileModel;

                try
                {
                    pidFileModel = JsonUtil.DeserializeObject<PidFileModel>(serializedPidFileData);
                }
                catch (Exception ex)
                {
                    // Unparseable files are left on disk and not reported.
                    Logging.GlobalLogger.Warn(ex, $"Failed to deserialize orphaned PID file '{pidFilePath}'");
                    continue;
                }

                if (pidFileModel == null)
                {
                    Logging.LogWarning($"Failed to deserialize orphaned PID file '{pidFilePath}' to object (result was null.)");
                    continue;
                }

                var pidFileInfo = new PidFileInfo
                {
                    FilePath = pidFilePath,
                    Data = pidFileModel
                };
                // Same instant, local offset, e.g. 10:00 +00:00 becomes 12:00 +02:00 on a UTC+2
                // clock.
                pidFileInfo.Data.FileCreateTime = pidFileInfo.Data.FileCreateTime.ToLocalTime();

                try
                {
                    // Deleting makes each crash reported once; if the delete fails the file is
                    // still reported now and can be reported again by a later scan.
                    _fileWrap.Delete(pidFilePath);
                }
                catch (Exception ex)
                {
                    // This isn't a terribly consequential exception, this should never stop the agent from continuing execution
                    Logging.GlobalLogger.Warn(ex, $"Failed to delete orphaned PID file '{pidFilePath}'");
                }

                orphanedPidFiles.Add(pidFileInfo);
            }

            return orphanedPidFiles.ToArray();
        }

        /// <inheritdoc />
        public void LogOrphanedPidFiles(PidFileInfo[] orphanedPidFiles)
        {
            // Data is never null here because null models are skipped during detection; an empty
            // array logs nothing.
            foreach (var orphanedPidFile in orphanedPidFiles)
            {
                var warningMessage = $"Detected potential process crash - PID {orphanedPidFile.Data.ProcessId} (start time: {orphanedPidFile.Data.FileCreateTime})";

                Logging.LogWarning(warningMessage);
            }
        }
    }
}
