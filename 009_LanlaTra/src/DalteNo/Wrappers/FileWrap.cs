/*
 * Forwards file and directory operations to System.IO's File, Directory and Path classes behind
 * interfaces, and adds a few composite helpers. GetFilename checks existence through FileInfo.
 * GetFullNameWithCorrectCase rebuilds a path from the names the file system itself reports.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DalteNo.Wrappers {
	public class FileWrap : IFile, IFileWrap {
		public bool Exists(string filePath) {
			return File.Exists(filePath);
		}

		public Stream OpenRead(string filePath) {
			return File.OpenRead(filePath);
		}

		public Stream OpenWrite(string filePath) {
			return File.OpenWrite(filePath);
		}

		public void WriteAllText(string path, string contents) {
			File.WriteAllText(path, contents);
		}

		public string ReadAllText(string path) {
			return File.ReadAllText(path);
		}

		public bool DirectoryExists(string path) {
			return Directory.Exists(path);
		}

		public void Delete(string path) {
			File.Delete(path);
		}

		public string[] GetFiles(string directory, string searchPattern) {
			return Directory.GetFiles(directory, searchPattern);
		}

		public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) {
			return Directory.GetFiles(path, searchPattern, searchOption);
		}

		public string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) {
			return Directory.GetDirectories(path, searchPattern, searchOption);
		}

		public bool IsDirectoryValid(string path) {
			return FileUtil.IsDirectoryValid(path);
		}

		public DateTime GetFileCreationDate(string fileName) {
			return File.GetCreationTime(fileName);
		}

		public DateTime GetLastWriteTime(string fileName) {
			return File.GetLastWriteTime(fileName);
		}

		/// <summary>
		/// Returns an empty string, not null, when the file does not exist, including when the path
		/// names a directory.
		/// </summary>
		public string GetFilename(string filePath) {
			var fi = new FileInfo(filePath);
			if (fi.Exists) {
				return fi.Name;
			}
			return string.Empty;
		}

		public string GetCurrentDirectory() {
			return Directory.GetCurrentDirectory();
		}

		public void CreateDirectory(string path) {
			Directory.CreateDirectory(path);
		}

		public Stream Open(string path, FileMode mode, FileAccess access, FileShare share) {
			return File.Open(path, mode, access, share);
		}

		/// <summary>
		/// FileInfo.Length throws FileNotFoundException for a missing file rather than returning
		/// zero.
		/// </summary>
		public long GetSize(string filePath) {
			return new FileInfo(filePath).Length;
		}

		/// <summary>
		/// File.Create returns an open stream, overwriting any existing file. That stream is handed
		/// to the returned wrapper rather than closed here.
		/// </summary>
		public IFileStreamWrap Create(string path) {
			return new FileStreamWrap(File.Create(path));
		}

		public string GetFullPath(string path) {
			return Path.GetFullPath(path);
		}

		public string GetTempPath() {
			return Path.GetTempPath();
		}

		/// <summary>
		/// Returns the full path with each part spelled as on disk; the path as given when it does
		/// not exist or cannot be read.
		/// </summary>
		public string GetFullNameWithCorrectCase(string filePath) {
			if (string.IsNullOrEmpty(filePath) || (!File.Exists(filePath) && !Directory.Exists(filePath))) {
				return filePath;
			}
			try {
				var parts = new List<string>();
				// Walks upward from the full path, looking up the current name in its parent's
				// listing, whose match carries the on-disk spelling. Example: c:\DATA\file.TXT
				// stored as C:\Data\File.txt collects File.txt, then Data, then the root as its
				// FullName gives it. After reversing and combining, the result is
				// c:\Data\File.txt.
				FileSystemInfo current = new FileInfo(Path.GetFullPath(filePath));
				var parent = Directory.GetParent(current.FullName);
				while (parent != null) {
					// First throws when the listing finds no match, and the catch below then
					// returns the path unchanged.
					parts.Add(parent.EnumerateFileSystemInfos(current.Name).First().Name);
					current = parent;
					parent = parent.Parent;
				}
				parts.Add(current.FullName);
				parts.Reverse();
				return Path.Combine(parts.ToArray());
			}
			catch (Exception) {
				return filePath;
			}
		}
	}
}
