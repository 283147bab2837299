/*
 * Launches an external analysis executable for one web application without blocking the caller.
 * RunStaticAnalysis checks the application's paths and names, builds a quoted argument string and
 * a ProcessStartInfo, and hands that start info to a new background thread. RunFileAnalysisProcess
 * runs on that thread: it starts the process, drains its standard output, waits for it to exit and
 * logs the result. The two methods share nothing beyond the start info passed as the thread
 * argument.
 */
namespace EvraRel.Azure
{
    using DalteNo.Logs;
    using DalteNo.Utilities;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Threading;

    public static class AzureFileAnalysisWrapper
    {
        /// <summary>
        /// Mode argument placed ahead of the seven application values on the command line.
        /// </summary>
        private const string FILE_ANALYSIS_ARG = "FileAnalysis";
        /// <summary>
        /// Resolved against the folder of the running assembly, not the working directory.
        /// </summary>
        private const string FILE_ANALYSIS_UTILITY_EXE = "Telrario.AzureUtility.exe";

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2141:TransparentMethodsMustNotSatisfyLinkDemandsFxCopRule")]
        public static void RunStaticAnalysis(string serverPath, string virtualPath, string physicalPath, string siteName, string appDomainName, string appName, string findingTags)
        {
            //if we dont have the server/app path fields, we cannot register the app (probably won't happen...just a protective check)
            if (String.IsNullOrEmpty(serverPath) || String.IsNullOrEmpty(virtualPath) ||
                String.IsNullOrEmpty(physicalPath) || String.IsNullOrEmpty(siteName) ||
                String.IsNullOrEmpty(appDomainName))
            {
                // appName and findingTags are not part of this check; they are only defaulted
                // below, so a missing one does not stop the analysis.
                Logging.LogError("Invalid arguments passing into RunStaticAnalysis: \"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\"",
                                 serverPath, virtualPath, physicalPath, siteName, appDomainName, appName, findingTags);
                return;
            }
            // Null becomes empty so the Replace calls below do not throw, and the argument still
            // appears as an empty quoted value.
            if (appName == null)
            {
                appName = string.Empty;
            }
            if (findingTags == null)
            {
                findingTags = string.Empty;
            }

            // CodeBase is a file URI, so it goes through Uri.LocalPath to get a file-system path
            // before its directory is taken.
            var extracted = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\" + FILE_ANALYSIS_UTILITY_EXE;

            // Produces eight quoted, space-separated arguments: the mode constant, then the seven
            // values with every backslash doubled, e.g. a serverPath of C:\srv is passed as
            // "C:\\srv".
            var arguments = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\"", FILE_ANALYSIS_ARG, serverPath.Replace("\\", "\\\\").Replace("\"", "\\"), virtualPath.Replace("\\", "\\\\").Replace("\"", "\\"),
                                          physicalPath.Replace("\\", "\\\\").Replace("\"", "\\"), siteName.Replace("\\", "\\\\").Replace("\"", "\\"), appDomainName.Replace("\\", "\\\\").Replace("\"", "\\"),
                                          appName.Replace("\\", "\\\\").Replace("\"", "\\"), findingTags.Replace("\\", "\\\\").Replace("\"", "\\"));
            Logging.LogAlways(() => string.Format("Preparing file analysis:  [{0} {1}]", extracted, arguments));

            // Redirecting output requires UseShellExecute to be false; no console window is shown.
            var startInfo = new ProcessStartInfo
            {
                FileName = extracted,
                Arguments = arguments,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // A background thread does not keep the host process alive, so an analysis still
            // running at shutdown is abandoned.
            var process = new Thread(RunFileAnalysisProcess)
            {
                Name = "FileAnalysisProcessThreader",
                IsBackground = true
            };
            // Returns as soon as the thread starts; the caller learns how the analysis went only
            // through the log.
            process.Start(startInfo);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2141:TransparentMethodsMustNotSatisfyLinkDemandsFxCopRule")]
        private static void RunFileAnalysisProcess(object state)
        {
            // A state that is not a ProcessStartInfo is ignored without logging.
            var startInfo = state as ProcessStartInfo;
            if (startInfo != null)
            {
                try
                {
                    Logging.LogDebug("Starting file analysis:  [{0} {1}]", startInfo.FileName, startInfo.Arguments);
                    using (var process = Process.Start(startInfo))
                    {
                        // Reading all output before WaitForExit keeps the child from blocking on a
                        // full output pipe; the text itself is discarded.
                        process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        if (process.ExitCode != 0)
                        {
                            Logging.LogError("File analysis completed with a failing return code: {0}", process.ExitCode);
                        }
                        else
                        {
                            Logging.LogDebug("File analysis executed successfully.", startInfo.FileName, startInfo.Arguments);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception, including failure to find or start the executable, is logged
                    // here and does not leave the background thread.
                    Logging.LogError("Error executing FileAnalysis [{0} {1}] - {2}", startInfo.FileName, startInfo.Arguments, e.ToString());
                }
            }
        }
    }
}
