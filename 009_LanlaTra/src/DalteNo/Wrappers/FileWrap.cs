using DalteNo.Utilities;
using System;
using System.IO;

namespace DalteNo.Wrappers {
	public class FileWrap : IFile {
		public bool Exists(string filePath) {
			return File.Exists(filePath);
		}

		public Stream OpenRead(string filePath) {
			return File.OpenRead(filePath);
		}

		public Stream OpenWrite(string filePath) {
			// OpenWrite does not truncate, so writing fewer bytes than the existing file leaves
			// its old tail in place.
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

		/// <summary>
		/// Local-time timestamp; for a missing file the framework returns a fixed sentinel date
		/// rather than throwing.
		/// </summary>
		public DateTime GetFileCreationDate(string fileName) {
			return File.GetCreationTime(fileName);
		}

		public DateTime GetLastWriteTime(string fileName) {
			return File.GetLastWriteTime(fileName);
		}

		/// <summary>
		/// Returns an empty string, not an exception, when the file does not exist, so callers
		/// cannot tell missing from unnamed.
		/// </summary>
		public string GetFilename(string filePath) {
			var fi = new FileInfo(filePath);
			if (fi.Exists) {
				return fi.Name;
			}
			return string.Empty;
		}
	}
}
