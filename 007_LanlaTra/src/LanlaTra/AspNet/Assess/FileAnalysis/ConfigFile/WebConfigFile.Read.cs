using System.IO;
using System.Threading;
using DalteNo.Wrappers;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    public partial class WebConfigFile
    {
        private const int ReadAttempts = 3;

        /// <summary>
        /// Reads the file, trying again after a short wait while another process holds it (a
        /// sharing violation); any other failure is thrown at once.
        /// </summary>
        private static string ReadFileWithRetry(IFileWrap fileWrap, string filePath)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return fileWrap.ReadAllText(filePath);
                }
                catch (IOException e) when (e.HResult == SharingViolation && attempt < ReadAttempts)
                {
                    Thread.Sleep(100 * attempt);
                }
            }
        }
    }
}
