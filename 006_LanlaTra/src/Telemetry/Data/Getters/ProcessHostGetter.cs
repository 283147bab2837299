/*
 * Classifies the hosting process once, at construction, from the file name of the server path. The
 * name is compared ignoring case: w3wp.exe, iisexpress.exe, or anything else as out of process.
 * The Is* methods compare against that stored result, and the OWIN check is passed to its own
 * getter.
 */
using System;
using System.IO;

namespace LanlaTra.Telemetry.Data.Getters
{
    public class ProcessHostGetter
    {
        private readonly ProcessHostResult _processHostResult;
        private readonly IIsOwinHostedGetter _isOwinHostedGetter;

        public ProcessHostGetter(IServerPathGetter serverPathGetter, IIsOwinHostedGetter isOwinHostedGetter)
        {
            _processHostResult = DetermineProcessHost(serverPathGetter.ServerPath);
            _isOwinHostedGetter = isOwinHostedGetter;
        }

        public bool IsW3wp() => _processHostResult == ProcessHostResult.W3wp;
        public bool IsOutOfProcess() => _processHostResult == ProcessHostResult.OutOfProcess;
        public bool IsIisExpress() => _processHostResult == ProcessHostResult.IisExpress;
        public bool IsOwinHosted() => _isOwinHostedGetter.IsOwinHosted;

        private static ProcessHostResult DetermineProcessHost(string serverPath)
        {
            // Directories are stripped, e.g. "C:\Windows\System32\inetsrv\W3WP.EXE" becomes
            // "W3WP.EXE", which matches w3wp.exe.
            var serverPathFileName = Path.GetFileName(serverPath);
            if (string.Equals("w3wp.exe", serverPathFileName, StringComparison.OrdinalIgnoreCase))
            {
                return ProcessHostResult.W3wp;
            }

            if (string.Equals("iisexpress.exe", serverPathFileName, StringComparison.OrdinalIgnoreCase))
            {
                return ProcessHostResult.IisExpress;
            }

            // This also covers a null or empty server path.
            return ProcessHostResult.OutOfProcess;
        }
    }
}
