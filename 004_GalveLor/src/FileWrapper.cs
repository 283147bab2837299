/*
 * Wraps one file on disk, working out its name and its application-relative path once at
 * construction and reading its text only when GetFileContents is called. Every member is virtual,
 * so a test double made with the empty constructor can override them.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.IO;

namespace GalveLor
{
    public class FileWrapper
    {
        private readonly string filePath;
        private readonly string applicationVirtualRelativePath;
        private readonly string fileName;
        private string fileContents;
        private readonly bool fileContentsEnabled;

        public FileWrapper() {} //Empty Constructor is for Unit tests

        public FileWrapper(string filePath, string appPhysicalPath, bool fileContentsEnabled = true)
        {
            this.filePath = filePath;
            // Every occurrence of appPhysicalPath is replaced by a backslash: "C:\app\" and
            // "C:\app\sub\web.config" give "\sub\web.config".
            this.applicationVirtualRelativePath = filePath.Replace(appPhysicalPath, "\\");
            this.fileName = Path.GetFileName(filePath);
            this.fileContentsEnabled = fileContentsEnabled;
        }

        #region Methods
        public virtual string GetFileName()
        {
            return fileName;
        }

        public virtual string GetFilePath()
        {
            return filePath;
        }

        public virtual string GetVirtualFilePath()
        {
            return applicationVirtualRelativePath;
        }

        public virtual string GetFileContents()
        {
            // If reading is turned off or the path check fails, the method returns an empty string
            // and does not open the file.
            if (fileContentsEnabled && FileUtil.IsFullFilePathValidAndExist(filePath))
            {
                // FileShare.ReadWrite lets the file be opened even while another process has it
                // open for writing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // On an IOException or OutOfMemoryException the error is logged and the method
                    // returns the stored contents, which are null if nothing has been read before.
                    try
                    {
                        using (var streamReader = new StreamReader(fileStream))
                        {
                            fileContents = streamReader.ReadToEnd();
                        }
                    }
                    catch (IOException exception)
                    {
                        Logging.LogError("IOException error when reading '{0}'. Error:{1}.", filePath, exception);
                    }
                    catch (OutOfMemoryException exception)
                    {
                        Logging.LogError("OutOfMemoryException error when reading '{0}'. Error:{1}",  filePath, exception);
                    }
                }
            }
            else
            {
                fileContents = ""; // Mark as read but unable to be read
            }
            return fileContents;
        }
        #endregion Methods
    }
}
