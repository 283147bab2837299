using System;
using System.IO;
using System.Reflection;
using DalteNo.Logs;
using LanlaTra.Protect.MethodEventHandlers;

namespace LanlaTra.Protect.Rules.Pathtraversal;

/**
 * This is a special snowflake handler for Path Traversal.
 * What happens here is the FileInfo constructor will resolve paths and use the
 * FullPath field to store this value. Therefore if we only instrument the FileInfo
 * constructor, we'll detect attacks that are absolute paths but not detect when both the relative
 * path + cwd = absolute path because we never have that FileInfo encapsulated
 * The way we'll do this is to map creation of a FileInfo with the relative path resolution
 * to the full Path ahead of time. Then in this After handler we'll get that full path, we'll
 * check the map, find the mapping to the single relative path seen, and then tell the
 * path traversal rule to execute such comparison.
 */
public class FileInfoPathResolutionHandler : IProtectAfterEventHandler
{
    /// <summary>
    /// Handles FileInfo path resolution: pairs the original path with the resolved full path so a
    /// relative input joined to the working directory can be checked.
    /// </summary>
    private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
    private readonly FieldInfo _originalPathField;

    public FileInfoPathResolutionHandler(IPathTraversalInputTracingProtectRule pathTraversalRule)
    {
        _pathTraversalRule = pathTraversalRule;
        try
        {
            Type fileInfoType = typeof(FileInfo);
            // Reads a non-public field by name; null when the runtime has no such field, and then
            // every event is ignored.
            _originalPathField = fileInfoType.GetField("OriginalPath", BindingFlags.NonPublic | BindingFlags.Instance);
        }
        catch (Exception e)
        {
            string message = "Failed to find 'OriginalPath' field on 'FileInfo' type. " +
                             "FileInfo.GetFullPath path resolution will not be handled.";
            Logging.GlobalLogger.Error(e, message);
        }
    }

    public void HandleEvent(object thisObject, object[] parameters, object retObject)
    {
        // Pairing is only done in MONITORING mode, the one mode in which the rule matches it.
        if (_pathTraversalRule.Mode != Common.TeamServerMessages.AppCreate.ProtectionMode.MONITORING)
        {
            return;
        }

        if (_originalPathField == null)
        {
            return;
        }

        // The return value is the resolved full path; anything other than a non-empty string is
        // ignored.
        var fullPath = retObject as string;
        if (string.IsNullOrEmpty(fullPath))
        {
            return;
        }

        if (thisObject is not FileInfo fileInfo)
        {
            return;
        }

        string originalPath = GetOriginalPath(fileInfo);
        if (string.IsNullOrEmpty(originalPath))
        {
            return;
        }

        _pathTraversalRule.OnResolvedPath(originalPath, fullPath);
    }

    private string GetOriginalPath(FileInfo fileInfo)
    {
        try
        {
            // Reflection failures are logged and give null, so the event is skipped instead of
            // throwing into the application.
            return _originalPathField.GetValue(fileInfo) as string;
        }
        catch (Exception e)
        {
            string message = "Error retrieving OriginalPath path field value.";
            Logging.GlobalLogger.Warn(e, message);
        }
        return null;
    }
}
