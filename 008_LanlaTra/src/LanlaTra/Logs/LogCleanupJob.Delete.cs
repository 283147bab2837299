using System;
using DalteNo.Logs;
using DalteNo.Logs.Metadata;

namespace LanlaTra.Logs;

// DeleteLog of the log cleanup job, written from its caller (LogCleanupJob.cs) and the delete
// step of the older cleanup job (006 Jobs/LogCleanupJob.cs): a file that cannot be deleted is
// logged and left for the next run.
public partial class LogCleanupJob
{
    private void DeleteLog(ILogMetadata logMetadata)
    {
        try
        {
            _fileWrap.Delete(logMetadata.Location);
            Logger.Info(() => $"Deleted old log '{logMetadata.Location}' (pid: {logMetadata.Pid}, last write {logMetadata.LastWrite}).");
        }
        catch (UnauthorizedAccessException)
        {
            Logger.Warn($"UnauthorizedAccessException encountered when attempting to delete log file: {logMetadata.Location}");
        }
        catch (System.IO.IOException ex) when (ex.HResult == -2147024864) // file locked by another process
        {
            Logger.Warn($"Unable to delete '{Log.Mask(logMetadata.Location, "logFileName")}' - file is locked.");
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, $"Unable to delete '{Log.Mask(logMetadata.Location, "logFileName")}'.");
        }
    }
}
