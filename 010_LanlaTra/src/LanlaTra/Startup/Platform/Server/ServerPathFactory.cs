/*
 * Finds the full path of the executable hosting the current process and caches it for the life of
 * the instance. Detection tries three sources in order: the current process's main module, then
 * the command line up to its first ".exe", then the IIS worker under the system folder if that
 * file exists. A found path is corrected to its on-disk casing by the file repository. If nothing
 * is found, or the casing lookup returns empty, a fixed w3wp.exe path is returned, so
 * GetServerPath never yields null or empty.
 */
namespace LanlaTra.Startup.Platform.Server
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using DalteNo.Logs;
    using DalteNo.Wrappers;
    using NLog;

    /// <inheritdoc />
    public class ServerPathFactory : IServerPathFactory
    {
        private const string FallbackServerPath = "C:\\Windows\\System32\\inetsrv\\w3wp.exe";
        private static readonly ILogger Logger = NLogManager.CreateLogger("ServerPathFactory");
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IFileWrap _fileWrap;
        private readonly IFileRepository _fileRepository;
        private readonly IProcessWrap _process;
        /// <summary>
        /// Filled by the first GetServerPath call and reused by later calls. Because
        /// DetermineServerPath never returns null, the ?? check sees a value after that first call.
        /// </summary>
        private string _serverPathCache;

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerPathFactory"/> class.
        /// </summary>
        public ServerPathFactory (IEnvironmentWrap environmentWrap, IFileWrap fileWrap, IFileRepository fileRepository, IProcessWrap process)
        {
            _environmentWrap = environmentWrap;
            _fileWrap = fileWrap;
            _fileRepository = fileRepository;
            _process = process;
        }

        /// <inheritdoc />
        public string GetServerPath()
        {
            return _serverPathCache ?? (_serverPathCache = DetermineServerPath());
        }

        private string DetermineServerPath()
        {
            var path = this.GetServerPathFromProcess();
            if (path == null || string.IsNullOrEmpty(path))
            {
                path = this.GetServerPathFromCommandLine();
            }

            if (path == null || string.IsNullOrEmpty(path))
            {
                string windowsSystemFolder = _environmentWrap.GetFolderPath(Environment.SpecialFolder.System);
                var iisPath = Path.Combine(windowsSystemFolder, "inetsrv", "w3wp.exe");
                // The IIS worker path is used only if the file exists. Otherwise path stays null
                // or empty and the fixed fallback applies.
                if (_fileWrap.Exists(iisPath))
                {
                    path = iisPath;
                }
            }

            if (!string.IsNullOrEmpty(path)) // could be from the commandline in current case
            {
                // Replaces the path with its correct on-disk casing. An empty result sends even a
                // found path to the fallback.
                var osPath = _fileRepository.GetFullNameWithCorrectCase(path);
                if (!string.IsNullOrEmpty(osPath))
                    return osPath;
            }

            Logger.Info("Could not determine server path. Using fallback path: C:\\Windows\\System32\\inetsrv\\w3wp.exe");
            return FallbackServerPath;
        }

        private string GetServerPathFromProcess()
        {
            try
            {
                // The using block disposes the process object. Reading MainModule can throw; a
                // Win32Exception is logged as an access error and any other exception is logged
                // generically, and both return null so the command line is tried next.
                using (var process = _process.GetCurrentProcess())
                {
                    return process.MainModule.FileName;
                }
            }
            catch (Win32Exception win32Exception)
            {
                Logger.Warn("Access exception getting server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error: " + win32Exception);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line.");
            }

            return null;
        }

        private string GetServerPathFromCommandLine()
        {
            string pathAndExeName = null;
            try
            {
                string cmdLine = _environmentWrap.CommandLine;
                // Takes everything up to and including the first ".exe" (case-insensitive) and
                // removes quotes. For example, "\"C:\App\host.exe\" --urls x" gives
                // C:\App\host.exe. A command line without ".exe" returns null, and a null command
                // line throws inside the try, is logged, and also returns null.
                int start = cmdLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (start >= 0)
                {
                    int len = start + ".exe".Length;
                    if (len <= cmdLine.Length)
                    {
                        pathAndExeName = cmdLine.Substring(0, len).Replace("\"", string.Empty);
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Error finding server path. Falling back to default.");
            }

            return pathAndExeName;
        }
    }
}
