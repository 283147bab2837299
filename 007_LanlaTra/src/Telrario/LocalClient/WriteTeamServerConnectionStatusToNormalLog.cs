/*
 * Reports TeamServer connection events to the normal log. Request failures go out at debug level,
 * and connects and disconnects at info level, with the disconnect message also carrying the
 * response code. ReJitInitializationException is defined here too, in a separate namespace.
 */
using DalteNo.Logs;
using Telrario.TeamServer;
using Telrario.TeamServer.Logs;
using System;

namespace Telrario.LocalClient
{
    /// <summary>
    /// Report connection status to the normal logs.
    /// </summary>
    public class WriteTeamServerConnectionStatusToNormalLog : ITeamServerConnectionStatus
    {
        public void RequestError(string errorMessage)
        {
            Logging.LogDebug(() => "TeamServer Request failed with: " + errorMessage);
        }

        public void TeamServerConnected()
        {
            Logging.LogInfo(() => "Connection to TeamServer established.");
        }

        public void TeamServerDisconnected(string errorMessage, int responseCode)
        {
            // The status code is printed before the message, so code 503 with "timeout" gives
            // "Request Status Code: 503  Message: timeout".
            Logging.LogInfo(() => string.Format("Request Status Code: {0}  Message: {1}", responseCode, errorMessage));
        }
    }
}

namespace LanlaTra.Sensors.SensorInitialization
{
    [Serializable]
    public class ReJitInitializationException : Exception
    {
        public ReJitInitializationException() { }
        public ReJitInitializationException(string message) : base(message) { }
        public ReJitInitializationException(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// This serialization constructor pairs with [Serializable] so the exception can be rebuilt
        /// from SerializationInfo.
        /// </summary>
        protected ReJitInitializationException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
