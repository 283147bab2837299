using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Protect.MethodEventHandlers;
using NLog;
using System;
using System.IO;
using System.Reflection;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
	/// <summary>
	/// File info path resolution handler.
	/// </summary>
	/// <remarks>
	/// File info objects are unique since the object contains two path related properties. There is one, the 'OriginalPath' which
	/// is the passed in path (as resolved by <see cref="Directory.GetCurrentDirectory"/> and the 'FullPath' which returns the full resolved path by
	/// doing path segment resolution to return the full canonicalized path. This resolution is the way the path traversal dangerous
	/// sequence of '..' returns the path one above the current directory.
	/// 
	/// Notice that 'OriginalPath' is not the same for all objects that derive from <see cref="FileSystemInfo"/>. Notably, this is
	/// a <see cref="FileInfo"/> specific detail/nuance. It would be nice to have it for other file system object, i.e. <see cref="DirectoryInfo"/>,
	/// etc but it isn't a public property and instead a private field at the base class <see cref="FileSystemInfo"/>. So, this is how we get it
	/// without using this same hack mechanism for other types for now.
	/// </remarks>
	public class FileInfoPathResolutionHandler : IProtectAfterEventHandler
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(FileInfoPathResolutionHandler));
		private readonly IPathTraversalInputTracingProtectRule _pathTraversalRule;
		private readonly FieldInfo _originalPathField;

		/// <summary>
		/// Initializes a new instance of the <see cref="FileInfoPathResolutionHandler"/> class.
		/// </summary>
		/// <param name="pathTraversalRule">Path traversal rule.</param>
		public FileInfoPathResolutionHandler(IPathTraversalInputTracingProtectRule pathTraversalRule)
		{
			_pathTraversalRule = pathTraversalRule;

			try
			{
				var type = typeof(FileInfo);
				// GetField returns null rather than throwing when the private field is absent,
				// which HandleEvent checks before use.
				_originalPathField = type.GetField("OriginalPath", BindingFlags.Instance | BindingFlags.NonPublic);
			}
			catch (Exception e)
			{
				// On failure the handler stays constructed but inert, because the field remains
				// null.
				var message = $"Failed to find 'OriginalPath' field on 'FileInfo' type. {nameof(FileInfo)}.GetFullPath path resolution will not be handled.";
				Logger.Error(e, message);
			}
		}

		/// <inheritdoc/>
		public void HandleEvent(object thisObject, object[] parameters, object retObject)
		{
			// The handler does nothing in any mode other than MONITORING.
			if (_pathTraversalRule.Mode != ProtectionMode.MONITORING)
			{
				return;
			}

			// Couldn't find the field, so just return.
			if (_originalPathField is null)
			{
				return;
			}

			// The return value is the resolved full path; a missing or non-string result ends
			// handling.
			var resolvedPath = retObject as string;
			if (string.IsNullOrEmpty(resolvedPath))
			{
				return;
			}

			// Only FileInfo carries the private original path field, so other receivers are
			// ignored.
			if (!(thisObject is FileInfo instance))
			{
				return;
			}

			var originalPath = GetOriginalPath(instance);
			if (string.IsNullOrEmpty(originalPath))
			{
				return;
			}

			// Resolve path.
			_pathTraversalRule.OnResolvedPath(originalPath, resolvedPath);
		}

		private string GetOriginalPath(FileInfo fileInfo)
		{
			try
			{
				// The original path comes from a non-public field; errors while reading it are
				// logged and yield null, which skips the rule call.
				return _originalPathField.GetValue(fileInfo) as string;
			}
			catch (Exception e)
			{
				var message = "Error retrieving OriginalPath path field value.";
				Logger.Warn(e, message);
			}

			return null;
		}
	}
}
