/*
 * After an instrumented call on a FileInfo returns a resolved path, pairs that result with the
 * path stored on the same FileInfo and passes both to the path traversal rule. The constructor
 * looks up the non-public instance field "OriginalPath" once by reflection and caches it, and
 * HandleEvent reads it per call through GetOriginalPath. If the field is not found, every event is
 * skipped.
 */
using DalteNo.Logs;
using LanlaTra.Product.Protect.Api.Features;
using LanlaTra.Product.Protect.MethodEventHandlers;
using NLog;
using System;
using System.IO;
using System.Reflection;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    public class FileInfoPathResolutionHandler : IProtectAfterEventHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FileInfoPathResolutionHandler));
        private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
        /// <summary>
        /// Cached reflection handle, left null when the lookup fails, which turns HandleEvent into
        /// a no-op.
        /// </summary>
        private readonly FieldInfo _originalPathField;

        public FileInfoPathResolutionHandler(IPathTraversalInputTracingProtectRule pathTraversalRule)
        {
            _pathTraversalRule = pathTraversalRule;
            try
            {
                var fileInfoType = typeof(FileInfo);
                // GetField returns null for a missing field rather than throwing, so that case
                // reaches HandleEvent's null check without being logged.
                _originalPathField = fileInfoType.GetField("OriginalPath", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception e)
            {
                var message = "Failed to find 'OriginalPath' field on 'FileInfo' type. " +
                              "FileInfo.GetFullPath path resolution will not be handled.";
                Logger.Error(e, message);
            }
        }

        /// <summary>
        /// This function runs after FileInfo.GetFullPath(string path) which returns a full resolved path.
        /// </summary>
        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // Reporting happens only while the rule's mode is MONITORING; any other mode returns
            // here.
            if (_pathTraversalRule.Mode != Common.TeamServerMessages.AppCreate.ProtectionMode.MONITORING || _originalPathField == null)
            {
                return;
            }

            if (!(retObject is string resolvedPath) || string.IsNullOrEmpty(resolvedPath))
            {
                return;
            }

            // The original path is read from thisObject, so it must be the FileInfo whose call
            // produced retObject.
            if (!(thisObject is FileInfo fileInfo))
            {
                return;
            }

            var originalPath = GetOriginalPath(fileInfo);

            if (string.IsNullOrEmpty(originalPath))
            {
                return;
            }
            // For example, a FileInfo created from "..\a.txt" that resolves to "C:\a.txt" reports
            // that pair.
            _pathTraversalRule.OnResolvedPath(originalPath, resolvedPath);
        }

        private string GetOriginalPath(FileInfo fileInfo)
        {
            try
            {
                // Extract the private 'OriginalPath' field
                return _originalPathField.GetValue(fileInfo) as string;
            }
            catch (Exception e)
            {
                // Read failures are logged as warnings and yield null, which HandleEvent treats
                // like an empty path and skips.
                Logger.Warn(e, "Error retrieving OriginalPath path field value.");
            }
            return null;
        }
    }
}
