/*
 * Wraps a named pipe client so that nothing is sent until the service's sensor pipe has appeared
 * under the pipe directory. Both send paths share one flag: while it is false, each call scans the
 * pipe listing again, and once a scan succeeds the check is skipped for the rest of the instance's
 * life. When the pipe is missing, calls log a warning and return without contacting the inner
 * client.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.NamedPipe;
using LanlaTra.Client;
using LanlaTra.Registries;
using NLog;

namespace LanlaTra.AspNet.NamedPipe
{
    /// <inheritdoc />
    public class SensorNamedPipeClient : ISensorNamedPipeClient
    {
        private readonly INamedPipeClient _namedPipeClient;
        private readonly IDirectoryWrap _directoryWrap;
        /// <summary>
        /// The flag only ever moves from false to true, so a pipe that disappears later is not
        /// detected here.
        /// </summary>
        private bool _namedPipeExists = false;
        private static readonly ILogger Logger = NLogManager.CreateLogger("SensorNamedPipeClient");

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="namedPipeClient"></param>
        /// <param name="directoryWrap"></param>
        public SensorNamedPipeClient(INamedPipeClient namedPipeClient, IDirectoryWrap directoryWrap)
        {
            _namedPipeClient = namedPipeClient;
            _directoryWrap = directoryWrap;
        }

        /// <inheritdoc />
        public byte[] GetResponseBytesFromService(int messageType, byte[] messageBytes)
        {
            if (!_namedPipeExists)
            {
                _namedPipeExists = DoesTelrarioNamedPipeExist();
                if (!_namedPipeExists)
                {
                    // Message type 10 gets a warning about child directories; every other type
                    // gets a generic warning that names the type.
                    Logger.Warn(messageType == 10
                     ? $"Failed to find named pipe to obtain child directories from service. File analysis results may include results from applications hosted under this application (this is uncommon.)"
                     : $"Failed to find named pipe to send message with type: {messageType}.");
                    // When the pipe was not found, callers receive null instead of response bytes.
                    return null;
                }
            }
            return _namedPipeClient.GetResponseBytesFromService(messageType, messageBytes);
        }

        /// <inheritdoc />
        public void SendMessage(int messageType, byte[] messageBytes)
        {
            if (!_namedPipeExists)
            {
                _namedPipeExists = DoesTelrarioNamedPipeExist();
                if (!_namedPipeExists)
                {
                    Logger.Warn($"Failed to find named pipe to send message with type: {messageType}.");
                    return;
                }
            }
            _namedPipeClient.SendMessage(messageType, messageBytes);
        }

        /// <summary>
        /// Checks for the existence of the Telrario named pipe. It may not exist if the Service hasn't yet completed startup and initialized this file.
        /// </summary>
        /// <returns></returns>
        private bool DoesTelrarioNamedPipeExist()
        {
            try
            {
                // Each entry under \\.\pipe is matched by substring rather than by exact name.
                return _directoryWrap.GetFiles(@"\\.\pipe").Any(f => f.Contains("TelrarioNamedPipe_637EA7BA_Sensors"));
            }
            catch (Exception e)
            {
                // A failed listing is logged and treated as an absent pipe, so the next call tries
                // the scan again.
                Logger.Warn(e, "Error checking for existence of named pipe.");
            }

            return false;
        }
    }
}
