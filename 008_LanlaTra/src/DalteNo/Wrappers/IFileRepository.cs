/*
 * Declares how to find files that match a search pattern in one directory, a list of directories
 * or a whole directory tree, and how to resolve a given path into another form.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Wrappers;

public interface IFileRepository
{
    IEnumerable<string> GetFilesInDirectoryTree(string root, string searchPattern);
    
    IEnumerable<string> GetFilesInDirectories(
        IReadOnlyList<string> directories,
        string searchPattern);
    
    IEnumerable<string> GetFilesInDirectory(string directory, string searchPattern);

    string GetFullNameWithCorrectCase(string filePath);

    /// <summary>
    /// NotNullWhen(true) tells the compiler that exactPath is non-null whenever this returns true.
    /// </summary>
    bool TryGetExactPath(string path, [NotNullWhen(true)] out string? exactPath);
}
