using System;
using System.IO;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace GalveLor
{
    public class FileWrapper
    {
        private readonly string _filePath;
        private readonly string _virtualPath;
        private readonly string _fileName;
        private string _fileContents;
        private readonly bool _fileContentsEnabled;
       
        public FileWrapper() { }

        public FileWrapper(string filePath, string appPhysicalPath, bool fileContentsEnabled = true)
        {
            _filePath = filePath;
            // Replaces every occurrence of the application path, e.g. "C:\app\a\p.aspx" with root
            // "C:\app\" gives "\a\p.aspx".
            _virtualPath = filePath.Replace(appPhysicalPath, "\\");
            _fileName = Path.GetFileName(filePath);
            _fileContentsEnabled = fileContentsEnabled;
        }

        public virtual string GetFileName()
        {
            return _fileName;
        }

        public virtual string GetFilePath()
        {
            return _filePath;
        }

        public virtual string GetVirtualFilePath()
        {
            return _virtualPath;
        }

        /// <summary>
        /// Reads the file again on each call; shared read-write access lets files in use by the
        /// server be read.
        /// </summary>
        public virtual string GetFileContents()
        {
            if (_fileContentsEnabled && FileUtil.IsFullFilePathValidAndExist(_filePath))
            {
                using (var fs = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        using (var sr = new StreamReader((fs)))
                        {
                            _fileContents = sr.ReadToEnd();
                        }
                    }
                    catch (IOException e)
                    {
                        Logging.LogError("IOException error when reading '{0}'. Error:{1}.", _filePath, e);
                    }
                    catch (OutOfMemoryException oome)
                    {
                        Logging.LogError("OutOfMemoryException error when reading '{0}'. Error:{1}", _filePath, oome);
                    }
                }
            }
            else
            {
                // Disabled or invalid files read as an empty string, which the aspx check treats
                // as having no directive.
                _fileContents = "";
            }
            return _fileContents;
        }
    }
}
