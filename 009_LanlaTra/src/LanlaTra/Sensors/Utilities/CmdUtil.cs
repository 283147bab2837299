/*
 * Finds the path of the running host executable and caches it in static fields. ServerPath
 * resolves it once, trying the process main module first, then the command line, then the default
 * IIS worker path, and passes each candidate through CorrectCase so an existing file is reported
 * with its on-disk casing.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace LanlaTra.Sensors.Utilities
{
    public static class CmdUtil
    {
        private static string _exePath;
        private static string _serverPath;

        /// <summary>
        /// Example: the command line "C:\Apps\svc.exe" -x is cut after the first .exe, unquoted and
        /// lowercased to c:\apps\svc.exe. The search is case-sensitive, so .EXE finds nothing and
        /// the result is an empty string, which is cached like any other.
        /// </summary>
        public static string GetExePathFromCommandLine()
        {
            if (_exePath != null)
            {
                return _exePath;
            }
            string procName = string.Empty;
            if (Environment.CommandLine != null)
            {
                // Get the index of ".exe" from the command line
                int endOfProcExec = Environment.CommandLine.IndexOf(".exe");
                if (endOfProcExec >= 0)
                {
                    int charsToEnd = endOfProcExec + 4;
                    if (charsToEnd <= Environment.CommandLine.Length)
                    {
                        procName = Environment.CommandLine.Substring(0, charsToEnd);
                        // strip any quotes around the path
                        procName = procName.Replace(@"""", string.Empty);
                    }
                }
            }
            return _exePath = procName?.ToLowerInvariant();
        }

        public static string ServerPath
        {
            get
            {
                if (_serverPath == null)
                {
                    _serverPath = FindServerPath();
                }
                return _serverPath;
            }
        }

        /// <summary>
        /// Failures in either lookup are logged as warnings and never propagate to the caller.
        /// </summary>
        private static string FindServerPath()
        {
            string serverPath = null;
            try
            {
                serverPath = CorrectCase(Process.GetCurrentProcess().MainModule.FileName);
            }
            catch (Exception e)
            {
                Logging.LogWarning($"Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error:{e}");
            }

            // An empty command-line result also falls through to the default below.
            if (string.IsNullOrEmpty(serverPath))
            {
                try
                {
                    serverPath = CorrectCase(GetExePathFromCommandLine());
                }
                catch (Exception ccException)
                {
                    Logging.LogWarning("Error finding server path via CmdUtil. Falling back to default. Error:{0}", ccException);
                }
            }

            if (string.IsNullOrEmpty(serverPath))
            {
                serverPath = CorrectCase(@"c:\windows\system32\inetsrv\w3wp.exe");
            }

            return serverPath;
        }
        
        /// <summary>
        /// When the file does not exist, the path is returned unchanged, including the lowercased
        /// command-line form.
        /// </summary>
        private static string CorrectCase(string ts)
        {
            FileInfo fi = new FileInfo(ts);
            if (fi.Exists)
            {
                ts = PathUtil.GetFullNameWithCorrectCase(fi);
            }

            return ts;
        }
    }
}
