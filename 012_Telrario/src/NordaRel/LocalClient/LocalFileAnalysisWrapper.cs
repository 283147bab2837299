/*
 * Starts an external analysis executable asynchronously and only logs the outcome.
 * RunStaticAnalysis checks the required values, builds a quoted argument string beginning with the
 * FileAnalysis verb, and passes the start info to a background thread. RunFileAnalysisProcess
 * starts the process, drains its output, waits, and logs the exit code. The caller gets no result
 * or exception back.
 */
namespace NordaRel.LocalClient
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Threading;
    using DalteNo.Utilities;

    public static class LocalFileAnalysisWrapper
    {
        private const string FILE_ANALYSIS_ARG = "FileAnalysis";
        private const string FILE_ANALYSIS_UTILITY_EXE = "Telrario.AzureUtility.exe";

        public static void RunStaticAnalysis(string serverPath, string virtualPath, string physicalPath, string siteName, string appDomainName, string appName, string findingTags)
        {
            // appName and findingTags are optional and not checked here; they become empty strings
            // below, so all seven quoted slots are always filled.
            if (string.IsNullOrEmpty(serverPath) || string.IsNullOrEmpty(virtualPath) || string.IsNullOrEmpty(physicalPath) || string.IsNullOrEmpty(siteName) || string.IsNullOrEmpty(appDomainName))
            {
                Logging.LogError("Invalid arguments passing into RunStaticAnalysis: \"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\"", serverPath, virtualPath, physicalPath, siteName, appDomainName, appName, findingTags);
                return;
            }

            if (appName == null)
            {
                appName = string.Empty;
            }

            if (findingTags == null)
            {
                findingTags = string.Empty;
            }

            // CodeBase is a URI, so LocalPath turns it into a file path; the utility is expected
            // in this assembly's folder.
            var dllpath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\" + FILE_ANALYSIS_UTILITY_EXE;
            var args = $"\"{FILE_ANALYSIS_ARG}\" \"{CleanParam(serverPath)}\" \"{CleanParam(virtualPath)}\" \"{CleanParam(physicalPath)}\" \"{CleanParam(siteName)}\" \"{CleanParam(appDomainName)}\" \"{CleanParam(appName)}\" \"{CleanParam(findingTags)}\"";
            Logging.LogAlways(LoggingLevel.Info, "Preparing file analysis:  [{0} {1}]", dllpath, args);

            var psi = new ProcessStartInfo
            {
                FileName = dllpath,
                Arguments = args,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // A background thread lets the call return at once and does not keep the host process
            // alive at shutdown.
            var t = new Thread(RunFileAnalysisProcess) { Name = "FileAnalysisProcessThreader", IsBackground = true };
            t.Start(psi);
        }

        private static string CleanParam(string param)
        {
            param = param.Replace("\"", "\\");
            if (param.EndsWith("\\"))
            {
                // A run of trailing backslashes would escape the closing quote added around the
                // value, so the run is doubled: C:\dir\ has one and becomes C:\dir\\.
                int trailing = param.Length - param.TrimEnd('\\').Length;
                param += new string('\\', trailing);
            }

            return param;
        }

        private static void RunFileAnalysisProcess(object state)
        {
            var psi = state as ProcessStartInfo;
            if (psi != null)
            {
                try
                {
                    Logging.LogDebug("Starting file analysis:  [{0} {1}]", psi.FileName, psi.Arguments);
                    using (Process p = Process.Start(psi))
                    {
                        // Reading standard output to the end before WaitForExit keeps the child
                        // from blocking on a full output pipe.
                        p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        if (p.ExitCode != 0)
                        {
                            Logging.LogError("File analysis completed with a failing return code: {0}", p.ExitCode);
                        }
                        else
                        {
                            Logging.LogDebug("File analysis executed successfully.", psi.FileName, psi.Arguments);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged rather than rethrown, since an unhandled exception on this
                    // worker thread would end the process.
                    Logging.LogError("Error executing FileAnalysis [{0} {1}] - {2}", psi.FileName, psi.Arguments, ex.ToString());
                }
            }
        }
    }
}
