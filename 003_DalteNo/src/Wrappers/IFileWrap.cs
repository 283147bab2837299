/*
 * Wraps file and directory operations: existence checks, listing, text reading and writing,
 * timestamps, creation and deletion, and opening streams.
 */
using System;
using System.IO;

namespace DalteNo.Wrappers
{
	public interface IFileWrap
	{
		bool Exists(string filePath);

		string GetCurrentDirectory();

		string[] GetFiles(string directory, string searchPattern);

		/// <summary>
		/// SearchOption decides whether subdirectories are searched as well.
		/// </summary>
		string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);

        string GetFilename(string filePath);

		void WriteAllText(string path, string contents);

		DateTime GetFileCreationDate(string fileName);

		DateTime GetLastWriteTime(string fileName);

		string ReadAllText(string path);

		bool DirectoryExists(string path);

		void CreateDirectory(string path);

		bool IsDirectoryValid(string path);

		void Delete(string path);

        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        Stream OpenRead(string filePath);

        Stream OpenWrite(string filePath);
    }
}
