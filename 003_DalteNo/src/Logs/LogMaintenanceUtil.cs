using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using DalteNo.Wrappers;


namespace DalteNo.Logs
{
    public static class LogMaintenanceUtil
    {
        #region Constants

        /// <summary>
        /// Matches names ending in a date stamp such as "2018_08_24_145356571_00000.log".
        /// </summary>
        private const string LOG_FILE_PATTERN = @"^(.+)_?(\w*)_?\d{4}_\d{2}_\d{2}_\d{9}_\d{5}.log$";
        /// <summary>
        /// Same shape, but the first number may be a process id of any length instead of a
        /// four-digit year.
        /// </summary>
        private const string LOG_FILE_WITH_PID_PATTERN = @"^(.+)_?(\w*)_?\d{1,}_\d{2}_\d{2}_\d{9}_\d{5}.log$";

        #endregion


        /// <summary>
        /// Given a max number of logs to keep, this method deletes all logs exceeding that maximum
        /// for every log time, sorted by date created.
        /// </summary>
        /// <param name="fileSystem">File interface for deleting log files</param>
        /// <param name="logDirectory">Directory where Telrario logs are stored</param>
        /// <param name="numLogsToKeep">Maximum number of logs to keep per log type</param>
        public static void DeleteOldLogs(IFile fileSystem, string logDirectory, int numLogsToKeep)
        {
            // Files are sorted newest first, so Skip(numLogsToKeep) keeps the newest in each
            // group; a zero or negative count keeps nothing.
            var logs = fileSystem.GetFiles(logDirectory, "*.log");

            // The file name always ends with ISO timestamp and extention (e.g. '2018_08_24_145356571_955041.log')
            // We want to remove that for grouping
            var logFileSuffixLength = 30;

            // To keep logs that belong to the same group together we need to first sort them by date created.
            // Then we match files names to the log file name pattern so we only include those that follow a log naming convention
            // Then we group those log file names by their name without the suffix and skip as many as we need to keep with respect to max allowed
            // Then we concatenate all the group results into a single list
            var filesToDelete = logs.OrderByDescending(file => fileSystem.GetFileCreationDate(file))
                                    .Select(file => fileSystem.GetFilename(file))
                                    .Where(fileName => Regex.IsMatch(fileName, LOG_FILE_PATTERN) || Regex.IsMatch(fileName, LOG_FILE_WITH_PID_PATTERN))
                                    .Where(fileName => fileName.Length > logFileSuffixLength)
                                    .GroupBy(fileName => fileName.Substring(0, fileName.Length - logFileSuffixLength)) // removing ISO datestamp from log file name
                                    .SelectMany(group => group.Skip(numLogsToKeep))
                                    .ToList();

            // The 30-character cut assumes a fixed-width suffix; with a process id of different
            // length, files from different processes land in separate groups.
            if (filesToDelete.Count > 0)
            {
                Logging.LogVerbose(() => $"Log cleanup: {filesToDelete.Count} logs will be removed");
            }
            else
            {
                Logging.LogVerbose(() => $"Log cleanup: No files to remove");
            }

            // A failed delete is skipped so one locked file does not stop the rest from being
            // removed.
            foreach (var fileToDelete in filesToDelete)
            {
                try
                {
                    var filePath = Path.Combine(logDirectory, fileToDelete);

                    fileSystem.Delete(filePath);

                    Logging.LogDebug(() => $"Log cleanup: removed: {filePath}");
                }
                catch
                {
                    // Safely ignore file system exceptions
                }
            }
        }
    }
}
