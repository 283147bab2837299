/*
 * Declares the file and directory operations consumers use: existence checks, searching for files
 * and directories by pattern, reading, writing and deleting, opening read or write streams,
 * creation dates and access control. The two GetFiles overloads differ in that one takes a
 * SearchOption, which selects a top-level or a recursive search.
 */
using System;
using System.IO;
using System.Security.AccessControl;

namespace DalteNo.IO
{
    public interface IFile
    {
        bool Exists(string filePath);
        string[] GetFiles(string directory, string searchPattern);
        string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
        string[] GetDirectories(string path, string searchPattern, SearchOption searchOption);
        string GetFilename(string filePath);
        void WriteAllText(string path, string contents);
        void SetAccessControl(string path, FileSecurity fileSecurity);
        DateTime GetFileCreationDate(string fileName);
        string ReadAllText(string path);
        bool DirectoryExists(string path);
        bool IsDirectoryValid(string path);
        void Delete(string path);
        Stream OpenRead(string filePath);
        Stream OpenWrite(string filePath);
    }
}
