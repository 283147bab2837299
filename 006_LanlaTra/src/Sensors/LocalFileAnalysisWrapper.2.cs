/*
 * Launches an external file-analysis utility for one application without blocking the caller.
 * RunStaticAnalysis validates the inputs, locates the executable, builds a quoted argument line
 * and starts a background thread. That thread runs the process, drains its output and logs the
 * exit code. Failures are logged rather than thrown, and the caller gets no result back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DalteNo.Utilities;

namespace LanlaTra.Sensors {

    /// <summary>
    /// The purpose of this class is to run the FileAnalysis command line utility for the application in a background process.
    /// </summary>
    public static class LocalFileAnalysisWrapper {

        private const string FILE_ANALYSIS_ARG = "FileAnalysis";  // the first param of the AzureUtility is telling it which action to perform - FileAnalysis, this is the param to enable it
        private const string FILE_ANALYSIS_UTILITY_EXE = "Telrario.AzureUtility.exe";

        public static void RunStaticAnalysis(string commonAssemblyDirectory, string installDirectory, string serverPath, string virtualPath, string physicalPath, string siteName, string appDomainName, string appName, string findingTags) {
            // Server path, virtual path, physical path, site name and AppDomain name are required;
            // appName and findingTags may be null and become empty strings.
            if (string.IsNullOrEmpty(serverPath) || string.IsNullOrEmpty(virtualPath) || string.IsNullOrEmpty(physicalPath) || string.IsNullOrEmpty(siteName)
                    || string.IsNullOrEmpty(appDomainName)) {
                Logging.LogError("Invalid arguments passing into RunStaticAnalysis: \"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\"",
                             serverPath, virtualPath, physicalPath, siteName, appDomainName, appName, findingTags);
                return;
            }
            if (appName == null) {
                appName = string.Empty;
            }

            if (findingTags == null) {
                findingTags = string.Empty;
            }

            // The common assembly directory is tried first, then the net451 folder under the
            // install directory; if neither holds the executable, analysis is skipped with an
            // error.
            string program = Path.Combine(commonAssemblyDirectory, FILE_ANALYSIS_UTILITY_EXE);
            if (!File.Exists(program)) {
                Logging.LogDebug("Cannot find AzureUtility at path [{0}] in the current assembly directory. Attempting to find AzureUtility in the install directory.", program);
                program = Path.Combine(installDirectory, @"net451\Telrario.AzureUtility.exe");
                if (!File.Exists(program)) {
                    Logging.LogError("Cannot find AzureUtility at path [{0}] for file analysis. File analysis will not run for this application.", program);
                    return;
                }
            }

            Logging.LogDebug("AzureUtility discovered at path [{0}]", program);

            // Each value is passed through CleanParam and wrapped in double quotes, so the utility
            // receives eight positional arguments with the action name first.
            string args = string.Format("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\"", FILE_ANALYSIS_ARG, CleanParam(serverPath),
                                                                                                           CleanParam(virtualPath), CleanParam(physicalPath),
                                                                                                           CleanParam(siteName), CleanParam(appDomainName),
                                                                                                           CleanParam(appName), CleanParam(findingTags));

            
            Logging.LogAlways(LoggingLevel.Info, "Preparing file analysis:  [{0} {1}]", program, args);

            // Redirecting standard output requires UseShellExecute to be false; no console window
            // is created for the utility.
            ProcessStartInfo startInfo = new ProcessStartInfo {
                FileName = program,
                Arguments = args,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // As a background thread, the waiting thread does not keep the host process alive, and
            // RunStaticAnalysis returns as soon as it is started.
            Thread thread = new Thread(RunFileAnalysisProcess) {
                Name = "FileAnalysisProcessThreader",
                IsBackground = true
            };
            thread.Start(startInfo);
        }

        /// <summary>
        /// Quotes become backslashes, then a trailing backslash is doubled so the closing quote
        /// added later still ends the argument; for example name" becomes name\ and then name\\.
        /// </summary>
        private static string CleanParam(string param) {
            // don't let a " confuse the end of the parameter
            param = param.Replace("\"", @"\");
            if (param.EndsWith(@"\")) {   // backslash at the end of the parameter to Telrario.AzureUtility could escape the quote at the end
                param += @"\";  // therefore we are doubling it
            }
            return param;
        }

        private static void RunFileAnalysisProcess(object state) {
            // The thread start argument is expected to be the ProcessStartInfo; any other value
            // makes the method do nothing.
            var startInfo = state as ProcessStartInfo;
            if (startInfo != null) {
                try {
                    Logging.LogDebug("Starting file analysis:  [{0} {1}]", startInfo.FileName, startInfo.Arguments);
                    using (Process p = Process.Start(startInfo)) {
                        // Redirected output is read to the end first, so a utility that writes a
                        // lot cannot fill the pipe and block.
                        p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        // A nonzero exit code is logged as an error; a zero code is logged only at
                        // debug level.
                        var returnCode = p.ExitCode;

                        if (returnCode != 0) {
                            Logging.LogError("File analysis completed with a failing return code: {0}", returnCode);
                        }
                        else {
                            Logging.LogDebug("File analysis executed successfully.", startInfo.FileName, startInfo.Arguments);
                        }
                    }
                }
                catch (Exception e) {
                    // Exceptions from starting or waiting on the process are caught here, since an
                    // unhandled exception on this thread would end the host process.
                    Logging.LogError("Error executing FileAnalysis [{0} {1}] - {2}", startInfo.FileName, startInfo.Arguments, e.ToString());
                }
            }
        }
    }
}
