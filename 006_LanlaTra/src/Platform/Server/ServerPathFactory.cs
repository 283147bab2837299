using System;
using System.ComponentModel;
using System.IO;
using DalteNo.Logs;
using DalteNo.Wrappers;

namespace LanlaTra.Platform.Server
{
    public class ServerPathFactory : IServerPathFactory
    {
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IFileWrap _fileWrap;
        private readonly IFileRepository _fileRepository;
        private readonly IProcessWrap _process;
        /// <summary>
        /// Not synchronized. Concurrent first calls may each run the detection, but they store
        /// equivalent results.
        /// </summary>
        private string _serverPathCache;
        private const string _fallbackServerPath = @"C:\Windows\System32\inetsrv\w3wp.exe";

        public ServerPathFactory(IEnvironmentWrap environmentWrap, IFileWrap fileWrap, 
                IFileRepository fileRepository, IProcessWrap process)
        {
            _environmentWrap = environmentWrap;
            _fileWrap = fileWrap;
            _fileRepository = fileRepository;
            _process = process;
        }

        public string GetServerPath()
        {
            // The path is computed once per instance, and the fallback path is cached as well, so
            // detection is not retried later.
            return _serverPathCache ?? (_serverPathCache = DetermineServerPath());
        }

        private string DetermineServerPath()
        {
            // We don't know for certain the server path, but we can use the process and environment
            // in an attempt to find a valid server path.
            // Before the server path was always constructed from the process' main module file name.  It turns out this can throw
            // an exception when running on a non-administrator user account which can't open the process.  We don't require
            // Administrative privileges so this is a valid user scenario.  So this is what's done in
            // an attempt to determine the server path:
            // 1) Try 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'.
            // 2) If access to the process isn't allowed (the documented exception) try 'Environment.CommandLine',
            //    this doesn't require opening the process.
            // 3) If none of them work combine System.Environment.SpecialFolder.System with
            //    "inetsrv\w3wp.exe" and use it if that file exists. This won't pickup the correct 
            //    dotnet runtime version but it should at least report the correct server type as IIS and allow Assess to work.

            string serverPath = GetServerPathFromProcess();
            // An empty string is treated like null, so detection moves on to the next source.
            if (serverPath == null || string.IsNullOrEmpty(serverPath))
            {
                serverPath = GetServerPathFromCommandLine();
            }

            if (serverPath == null || string.IsNullOrEmpty(serverPath))
            {
                // Used only if the file exists on this machine, and then normalized below like any
                // other candidate.
                var hardwiredPath = Path.Combine(_environmentWrap.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");

                if (_fileWrap.Exists(hardwiredPath))
                {
                    serverPath = hardwiredPath;
                }
            }

            if (!string.IsNullOrEmpty(serverPath))
            {
                // A candidate that cannot be resolved to its on-disk casing is dropped, and the
                // fallback path is used instead.
                var serverPathFull = _fileRepository.GetFullNameWithCorrectCase(serverPath);
                if (!string.IsNullOrEmpty(serverPathFull))
                {
                    return serverPathFull;
                }
            }

            Logging.GlobalLogger.Info("Could not determine server path.  Using fallback path: " + _fallbackServerPath);
            return _fallbackServerPath;
        }

        private string GetServerPathFromProcess()
        {
            try
            {
                using (var process = _process.GetCurrentProcess())
                {
                    // Disposing the process here is safe because only the file name string
                    // escapes.
                    return process?.MainModule?.FileName;
                }
            }
            catch (Win32Exception e)
            {
                var message = "Access exception getting server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. " +
                              "Falling back to command line. Error: ";
                Logging.GlobalLogger.Warn(message + e);
            }
            catch (Exception e)
            {
                var message = "Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. " +
                              "Falling back to command line. Error: ";
                Logging.GlobalLogger.Warn(e, message);
            }

            return null;
        }

        private string GetServerPathFromCommandLine()
        {
            try
            {
                var commandLine = _environmentWrap.CommandLine;
                // Everything up to the first ".exe" is taken and its quotes are stripped. For
                // "\"C:\\a b\\w3wp.exe\" -ap x" this gives C:\a b\w3wp.exe. Arguments that come
                // after an earlier ".exe" are never reached.
                var exeIndex = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                if (exeIndex >= 0)
                {
                    var exeEndIndex = exeIndex + ".exe".Length;
                    // Always true once ".exe" has been found.
                    if (exeEndIndex <= commandLine.Length)
                    {
                        return commandLine.Substring(0, exeEndIndex).Replace("\"", string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.GlobalLogger.Warn(e, "Error finding server path. " +
                                             "Falling back to default.");
            }

            return null;
        }
    }
}
