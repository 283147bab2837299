/*
 * Asks a separate installed service for the child directories of a path over a named pipe. The
 * path is sent as UTF-8 bytes, and a JSON reply is deserialized into a `ChildDirectoryList`. An
 * empty reply, a null reply, or any exception inside the `try` block gives a list with `Success`
 * set to false, so callers check that flag rather than catching errors.
 */
#pragma warning disable 1591

using System;
using System.Text;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Serialization;
using LanlaTra.Tray;

namespace LanlaTra.AspNet.NamedPipe
{
    public class InstalledAgentSensorClient : ISensorClient
    {
        private readonly INamedPipeClient _namedPipeClient;

        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(InstalledAgentSensorClient));


        public InstalledAgentSensorClient(INamedPipeClient namedPipeClient)
        {
            _namedPipeClient = namedPipeClient;
        }

        public ChildDirectoryList GetChildDirectories(string path)
        {
            try
            {
                Logger.Debug("Requesting child directories list from service over named pipe: TelrarioNamedPipe_637EA7BA");

                // The path goes out as raw UTF-8 bytes tagged with
                // `MessageType.ChildDirectoriesPath`. The service tells request kinds apart by
                // that tag.
                var requestBytes = Encoding.UTF8.GetBytes(path);
                var responseBytes = _namedPipeClient.GetResponseBytesFromService(MessageType.ChildDirectoriesPath, requestBytes);

                // Both a null reply and a zero-length reply are treated as failure instead of
                // being deserialized.
                switch (responseBytes)
                {
                    case null:
                    case var _ when responseBytes.Length == 0:
                        return new ChildDirectoryList{ Success = false };
                }

                // Exceptions from deserialization are thrown inside the `try` block too, so a
                // malformed reply also ends in the failure result below.
                return JsonUtil.DeserializeFromBytes<ChildDirectoryList>(responseBytes, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, at warning level, along with the requested
                // path.
                Logger.Warn($"Error obtaining list of child directories in {path} for application from service. Error: {ex.Message}");

                return new ChildDirectoryList{ Success = false };
            }
        }
    }
}
