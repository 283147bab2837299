/*
 * Classifies the hosting process once, at construction, from the file name of the server
 * executable path. It answers the host queries from that stored result and defers the OWIN
 * question to the injected getter.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    using System;
    using System.IO;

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

        /// <summary>
        /// Compares only the file name and ignores case, so "C:\Windows\System32\inetsrv\W3WP.EXE"
        /// is W3wp. Any other name, including a null path, falls through to OutOfProcess.
        /// </summary>
        private static ProcessHostResult DetermineProcessHost(string serverPath)
        {
            var filename = Path.GetFileName(serverPath);
            if (string.Equals("w3wp.exe", filename, StringComparison.OrdinalIgnoreCase))
            {
                return ProcessHostResult.W3wp;
            }
            else if (string.Equals("iisexpress.exe", filename, StringComparison.OrdinalIgnoreCase))
            {
                return ProcessHostResult.IisExpress;
            }

            return ProcessHostResult.OutOfProcess;
        }
    }
}
