/*
 * Launches an external utility executable to run file analysis for one web application without
 * blocking the caller. RunStaticAnalysis checks the required site and app identifiers and looks
 * for the executable, first in the common assembly directory and then under the install
 * directory's net451 folder. It then builds a quoted argument line whose values pass through
 * CleanParam. A ProcessStartInfo goes to a background thread running RunFileAnalysisProcess, which
 * drains standard output, waits for exit and logs the exit code. Failures in validation, lookup or
 * process execution are logged rather than thrown to the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace LanlaTra.Sensors
{
    public static class LocalFileAnalysisWrapper
    {
        private const string FILE_ANALYSIS_ARG = "FileAnalysis";
        private const string FILE_ANALYSIS_UTILITY_EXE = "Telrario.AzureUtility.exe";

        /// <summary>
        /// Runs a static analysis over the given application. Does not block
        /// the calling thread. Spins up process on a separate thread.
        /// </summary>
        public static void RunStaticAnalysis(string commonAssemblyDirectory, string installDirectory, string serverPath, string virtualPath, string physicalPath, string siteName, string appDomainName, string appName, string findingTags)
        {
            // ServerPath through appDomainName are required, while appName and findingTags are
            // optional and get defaults below; a null or empty required value logs all seven
            // inputs and returns without launching anything.
            if (string.IsNullOrEmpty(serverPath) ||
                string.IsNullOrEmpty(virtualPath) ||
                string.IsNullOrEmpty(physicalPath) ||
                string.IsNullOrEmpty(siteName) ||
                string.IsNullOrEmpty(appDomainName))
            {
                Common.Utilities.Logging.LogError("Invalid arguments passing into RunStaticAnalysis: \"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\"",
                    serverPath, virtualPath, physicalPath, siteName, appDomainName, appName, findingTags);
                return;
            }

            // Defaulting to empty keeps CleanParam's Replace call from failing on null, and the
            // value is still emitted as "" so every argument keeps its fixed position.
            if(appName == null)
            {
                appName = string.Empty;
            }

            if(findingTags == null)
            {
                findingTags = string.Empty;
            }

            // Try to find it in the agent's assembly directory (should always be there)
            string azureUtilPath = Path.Combine(commonAssemblyDirectory, FILE_ANALYSIS_UTILITY_EXE);

            // How did we get here? what if someone deleted it
            if (!File.Exists(azureUtilPath))
            {
                // The message is built from this copy, so its text does not depend on
                // azureUtilPath, which is reassigned on the next line to the fallback location.
                string tempConfigPath = azureUtilPath;
                Common.Utilities.Logging.LogDebug(() => "Cannot find AzureUtility at path [" + tempConfigPath + "] in the current assembly directory. Attempting to find AzureUtility in the install directory.");

                azureUtilPath = Path.Combine(installDirectory, @"net451\Telrario.AzureUtility.exe");
                if(!File.Exists(azureUtilPath))
                {
                    Common.Utilities.Logging.LogError("Cannot find AzureUtility at path [{0}] for file analysis. File analysis will not run for this application.", azureUtilPath);
                    return;
                }
            }

            Common.Utilities.Logging.LogDebug(() => "AzureUtility discovered at path [" + azureUtilPath + "]");

            StringBuilder sb = new StringBuilder();
            
            // Produces eight quoted values in fixed order, with the FileAnalysis verb first; for
            // example siteName Default gives the fourth token "Default".
            sb.AppendFormat("\"{0}\" \"{1}\" \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\"",
                FILE_ANALYSIS_ARG, CleanParam(serverPath), CleanParam(virtualPath), CleanParam(physicalPath), 
                CleanParam(siteName), CleanParam(appDomainName), CleanParam(appName), CleanParam(findingTags));

            string args = sb.ToString();

            Common.Utilities.Logging.LogAlways(Common.Utilities.LoggingLevel.FileAnalysis, "Preparing file analysis:  [{0} {1}]", azureUtilPath, args);

            // Redirecting standard output requires UseShellExecute to be false, and CreateNoWindow
            // keeps the child from opening a console window.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                UseShellExecute         = false,
                CreateNoWindow          = true,
                RedirectStandardOutput  = true,
                FileName                = azureUtilPath,
                Arguments               = args
            };

            // A background thread does not keep the host process alive at shutdown, and startInfo
            // reaches RunFileAnalysisProcess as its object state.
            var processThread = new System.Threading.Thread(RunFileAnalysisProcess);
            processThread.Name = "FileAnalysisProcessThreader";
            processThread.IsBackground = true;
            processThread.Start(startInfo);
        }

        /// <summary>
        /// Quotes become backslashes first, so a value ending in a quote also gets a doubled
        /// trailing backslash; for example C:\site\ has one trailing backslash and becomes
        /// C:\site\\, which parses back to C:\site\ inside quotes.
        /// </summary>
        private static string CleanParam(string param)
        {
            // Any "quotes" passed into the argument are replaced so they cannot end the quoted argument
            param = param.Replace("\"", "\\");

            // Trailing backslashes would escape the closing quote, so each of them is doubled
            // http://stackoverflow.com/questions/6022512/escape-a-trailing-backslash-in-quotations-when-making-an-external-process-call
            int trailingBackslashes = param.Length - param.TrimEnd('\\').Length;
            if (trailingBackslashes > 0)
            {
                param += new string('\\', trailingBackslashes);
            }

            return param;
        }

        private static void RunFileAnalysisProcess(object state)
        {
            // Any state that is not a ProcessStartInfo is ignored without logging.
            ProcessStartInfo psi = state as ProcessStartInfo;
            if(psi != null)
            {
                try
                {
                    Common.Utilities.Logging.LogDebug(() => "Starting file analysis:  [" + psi.FileName + " " + psi.Arguments + "]");

                    using (Process shell = Process.Start(psi))
                    {

                        // Reading output to the end before waiting keeps the child from blocking
                        // on a full pipe; the text itself is discarded.
                        shell.StandardOutput.ReadToEnd();
                        shell.WaitForExit();
                        if (shell.ExitCode != 0)
                        {
                            Common.Utilities.Logging.LogError(string.Format("File analysis completed with a failing return code: {0}", shell.ExitCode));
                        }
                        else
                        {
                            Common.Utilities.Logging.LogDebug(() => "File analysis executed successfully.");
                        }
                    }
                }
                catch(Exception e)
                {
                    // Catching here matters because an unhandled exception on this thread would
                    // end the whole process; Process.Start failing, for example when the
                    // executable disappears after the existence check, is logged with the full
                    // command line.
                    Common.Utilities.Logging.LogError(string.Format("Error executing FileAnalysis [{0} {1}] - {2}", psi.FileName, psi.Arguments, e));
                }
            }
        }
    }
}
