using System.IO;
using DalteNo.Utilities;

namespace LanlaTra.CrashDetection
{
    /// <summary>
    /// The folder where each running agent keeps its PID file: "pids" under the data directory,
    /// shared by every process of the machine so that one can find another's orphaned file.
    /// </summary>
    public static class PidFileDirectoryExtensions
    {
        extension(ITelrarioDirectoryProvider directoryProvider)
        {
            public string PidFileDirectory => Path.Combine(directoryProvider.DataDirectory, "pids");
        }
    }
}
