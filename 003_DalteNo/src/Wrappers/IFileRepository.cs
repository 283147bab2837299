/*
 * Finds files across a directory tree and resolves paths to their exact on-disk casing.
 * TryGetExactPath gives a non-null path whenever it returns true.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Wrappers
{
	public interface IFileRepository
	{
		IEnumerable<string> GetFilesInDirectoryTree(string root, string searchPattern);
		string GetFullNameWithCorrectCase(string filePath);
		bool TryGetExactPath(string path, [NotNullWhen(true)] out string exactPath);
	}
}
