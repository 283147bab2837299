/*
 * Groups file and directory operations behind one interface that callers can substitute: existence
 * checks, listing, reading and writing text, opening streams, timestamps, sizes and path lookups.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DalteNo.Wrappers;

public interface IFileWrap
{
    bool Exists(string filePath);
    string GetCurrentDirectory();
    string[] GetFiles(string directory, string searchPattern);
    string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
    string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
    string GetFilename(string filePath);
    void WriteAllText(string path, string contents);
    DateTime GetFileCreationDate(string fileName);
    DateTime GetLastWriteTime(string fileName);
    string ReadAllText(string path);
    /// <summary>
    /// NotNullWhen(true) lets callers treat path as non-null after a true result.
    /// </summary>
    bool DirectoryExists([NotNullWhen(true)] string? path);
    void CreateDirectory(string path);
    bool IsDirectoryValid(string path);
    void Delete(string path);
    Stream OpenRead(string filePath);
    Stream OpenWrite(string filePath);
    /// <summary>
    /// The System.IO FileMode, FileAccess and FileShare values pass straight through, so the caller
    /// chooses how the stream is opened and shared.
    /// </summary>
    Stream Open(string path, FileMode mode, FileAccess access, FileShare share);
    long GetSize(string filePath);
    IFileStreamWrap Create(string path);
    string GetFullPath(string path);
    string GetTempPath();
}
