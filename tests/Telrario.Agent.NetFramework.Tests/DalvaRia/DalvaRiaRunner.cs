using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// Runs DalvaRia.exe under mono the way the hosting side runs it: a separate process whose exit
    /// code is the result.
    /// </summary>
    internal static class DalvaRiaRunner
    {
        internal static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvaRia.exe");

        internal static int Run(string workDir, IDictionary<string, string> environment, params string[] args)
        {
            var arguments = string.Join(" ", new[] { Exe }.Concat(args).Select(a => "\"" + a + "\""));
            var startInfo = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The data directory (settings file) and the logs are in the working directory of the run.
            startInfo.EnvironmentVariables["TELRARIO_DATA_DIRECTORY"] = workDir;
            startInfo.EnvironmentVariables["TELRARIO_LOGS_DIRECTORY"] = workDir;
            if (environment != null)
            {
                foreach (var pair in environment)
                {
                    startInfo.EnvironmentVariables[pair.Key] = pair.Value;
                }
            }
            using (var process = Process.Start(startInfo))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("DalvaRia did not exit: " + arguments);
                }
                LastOutput = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }

        internal static string LastOutput { get; private set; }
    }
}
