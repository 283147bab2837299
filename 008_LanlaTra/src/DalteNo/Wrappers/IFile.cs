using System;
using System.IO;

namespace DalteNo.Wrappers
{
    public interface IFile
    {
        bool Exists(string filePath);

        string GetCurrentDirectory();

        string[] GetFiles(string directory, string searchPattern);

        string[] GetFiles(string path, string searchPattern, System.IO.SearchOption searchOption);

        string[] GetDirectories(string path, string searchPattern, System.IO.SearchOption searchOption);

        string GetFilename(string filePath);

        string GetFullNameWithCorrectCase(string filePath);

        void WriteAllText(string path, string contents);

        DateTime GetFileCreationDate(string fileName);

        DateTime GetLastWriteTime(string fileName);

        string ReadAllText(string path);

        bool DirectoryExists(string path);

        void CreateDirectory(string path);

        bool IsDirectoryValid(string path);

        void Delete(string path);

        Stream OpenRead(string filePath);

        Stream OpenWrite(string filePath);
    }
}
