using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Wrappers
{
	/// <inheritdoc cref="IFileRepository" />
	public class FileRepository : IFileRepository
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("FileRepository");
		private readonly IFileWrap           _fileWrap;
		private readonly IDirectoryWrap _directoryWrap;

		/// <summary>
		/// File System Repository
		/// </summary>
		/// <param name="fileWrap">A file wrapper object</param>
		/// <param name="directoryWrap">A directory wrapper object</param>
		public FileRepository(IFileWrap fileWrap, IDirectoryWrap directoryWrap)
		{
			_fileWrap = fileWrap;
			_directoryWrap = directoryWrap;
		}

		/// <summary>
		/// Gets a list of files in the directory tree (which is more than one directory deep)     
		/// </summary>     
		/// <param name="root">Initial search path</param>     
		/// <param name="searchPattern">File name, or wildcard expression</param>    
		/// <returns>IEnumerable of strings containing filenames</returns>
		public IEnumerable<string> GetFilesInDirectoryTree(string root, string searchPattern)
		{
			// A stack gives depth-first traversal; each folder is read once, and order within a
			// level is reversed because subfolders are pushed in listing order.
			var pending = new Stack<string>();
			pending.Push(root);
			while (pending.Count != 0)
			{
				var path = pending.Pop();
				string[] next = null;
				// A folder whose files cannot be read is logged and skipped, but its subfolders
				// are still listed below.
				try
				{
					next = _directoryWrap.GetFiles(path, searchPattern);
				}
				catch (Exception e)
				{
					// Logging uses a delegate, so the message is only built when debug logging is
					// enabled.
					Logger.Debug(() => $"Could not read directory {path} due to exception: {e}");
				}
				if (next != null && next.Length != 0)
				{
					foreach (var file in next)
					{
						yield return file;
					}
				}

				try
				{
					// Reusing next is harmless because the file list was fully yielded above.
					next = _directoryWrap.GetDirectories(path);
					foreach (var subdir in next)
					{
						pending.Push(subdir);
					}	
				}
				catch (Exception e)
				{
					Logger.Debug(() => $"Could not get directory list from {path} due to exception: {e}");
				}
			}
		}

		/// <summary>
		/// Get files in a directory tree that matches the provided directories
		/// </summary>
		/// <param name="directories">The top directories to search</param>
		/// <param name="searchPattern">The search pattern to match files on</param>
		/// <returns>A list of directory and file path combined</returns>
		public IEnumerable<string> GetFilesInDirectories(IReadOnlyList<string> directories, string searchPattern)
		{
			foreach (var directory in directories)
			{
				// Missing folders are skipped before listing, so one bad entry does not end the
				// whole sequence.
				if (_fileWrap.DirectoryExists(directory) is false)
				{
					Logger.Debug(() => $"Could not read directory: {directory} because it does not exist");
					continue;
				}
				foreach (var file in GetFilesInDirectory(directory, searchPattern))
				{
					yield return file;
				}
			}
		}

		/// <summary>
		/// Get files for a single directory, that does not include subdirectories
		/// </summary>
		/// <param name="directory">The directory to search</param>
		/// <param name="searchPattern">The search pattern to match files on</param>
		/// <returns>A list of directory and file path combined</returns>
		public IEnumerable<string> GetFilesInDirectory(string directory, string searchPattern)
		{
			string[] files = null;
			// Any listing failure yields an empty sequence rather than throwing to the caller.
			try
			{
				files = _fileWrap.GetFiles(directory, searchPattern, SearchOption.TopDirectoryOnly);
			}
			catch (Exception e)
			{
				Logger.Debug(() => $"Could get files from directory: {directory} due to exception: {e}");
			}

			if (files is null || files.Length == 0)
			{
				yield break;
			}
			
			foreach (var file in files)
			{
				yield return file;
			}
		}

		/// <summary>
		/// Convert a relative path into its fully qualified path with matching case
		/// </summary>
		/// <param name="filePath">The original path</param>
		/// <returns>The fully qualified path if one was able to be determined or the original if not</returns>
		public string GetFullNameWithCorrectCase(string filePath)
		{
			// Null and empty input come back unchanged without touching the file system.
			if (string.IsNullOrEmpty(filePath))
			{
				return filePath;
			}
			
			if (TryGetExactPath(filePath, out var exactPath))
			{
				return exactPath;
			}
			
			return filePath;
		}
		
		/// <summary>
		/// Gets the exact path for a file
		/// </summary>
		/// <param name="path">The path to check for matching case</param>
		/// <param name="exactPath">The correct case, if found</param>
		/// <returns>True if the path was found, false if otherwise</returns>
		public bool TryGetExactPath(string path, [NotNullWhen(true)] out string exactPath)
		{
			exactPath = null;
			try
			{
				// Taken before the existence check so di.Name is ready for the first parent
				// lookup.
				var di         = _directoryWrap.GetDirectoryInfo(path);

				// Files and folders both count; a missing path returns false without an exception.
				if (!_fileWrap.Exists(path) && !_fileWrap.DirectoryExists(path))
				{
					return false;
				}

				var parts  = new List<string>();
				var parent = _directoryWrap.GetParent(path);

				// get file path case
				while (parent != null)
				{
					// Case-insensitive matching on the name finds the on-disk entry; First throws
					// if none, which the catch turns into false.
					var fsi = parent.EnumerateFileSystemInfos(di.Name).First();
					parts.Add(fsi.Name);

					di     = parent;
					parent = di.Parent;
				}

				// After the loop di is the root, which has no parent, so only its case is left to
				// settle.
				var fullNameWithCorrectCase = di.FullName;

				// root case
				// d:\ 
				// d:/
				if (fullNameWithCorrectCase.Contains(':'))
				{
					// A drive root such as d:\ becomes D:\.
					fullNameWithCorrectCase = fullNameWithCorrectCase.ToUpper();
				}
				else
				{
					var directories = fullNameWithCorrectCase.Split('\\');
					// Roots without a colon, such as a UNC share, are title-cased per backslash
					// part using the current culture.
					fullNameWithCorrectCase = string.Join("\\", directories.Select(part => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(part)));
				}

				parts.Add(fullNameWithCorrectCase);

				// Parts were gathered leaf first, so reversing puts the root first before
				// combining.
				parts.Reverse();
				exactPath = Path.Combine(parts.ToArray());
				return true;
			}
			catch (Exception ex)
			{
				Logger.Debug(() => $"Could not get exact path for {path}. Error: {ex}");
			}

			return false;
		}
	}
}
