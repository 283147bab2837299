/*
 * Deletes old log files in a directory but keeps the newest numLogsToKeep of each log name. All
 * file access goes through IFile, and files that fail to delete are skipped.
 */
using DalteNo.Wrappers;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{ 
    public static class LogMaintenanceUtil
    {
        /// <summary>
        /// The part after the prefix, from the four digits through ".log", is always 30 characters
        /// long, and the grouping below depends on that length.
        /// </summary>
        private const string LOG_FILE_PATTERN = @"^(.+)_?(\w*)_?\d{4}_\d{2}_\d{2}_\d{9}_\d{5}.log$";
        
        /// <summary>
        /// If numLogsToKeep is zero or negative, Skip passes every file through, so every matching
        /// log is deleted.
        /// </summary>
        public static void DeleteOldLogs(IFile fileSystem, string logDirectory, int numLogsToKeep)
        {
            var logFilesToDelete = fileSystem.GetFiles(logDirectory, "*.log")
                .OrderByDescending(fileName => fileSystem.GetFileCreationDate(fileName))
                .Select(f => fileSystem.GetFilename(f))
                .Where(fileName => Regex.IsMatch(fileName, LOG_FILE_PATTERN))
                .Where(fileName => fileName.Length > 30)
                .GroupBy(filename => filename.Substring(0, filename.Length - 30))
                .SelectMany(group => group.Skip(numLogsToKeep))
                .ToList();

            if (logFilesToDelete.Count > 0)
            {
                Logging.LogVerbose("Log cleanup: {0} logs will be removed", logFilesToDelete.Count);
            }
            else
            {
                Logging.LogVerbose("Log cleanup: No files to remove");
            }

            foreach (string filename in logFilesToDelete)
            {
                try
                {
                    string fullFilePath = Path.Combine(logDirectory, filename);

                    fileSystem.Delete(fullFilePath);
                    
                    Logging.LogDebug("Log cleanup: removed {0}", fullFilePath);
                }
                catch 
                {
                    //ignore files that could not be removed
                }
            }
        }
    }
}
