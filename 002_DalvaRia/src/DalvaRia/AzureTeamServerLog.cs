using DalteNo.Logs;
using Telrario.TeamServer.Logs;

namespace DalvaRia
{
    public class AzureTeamServerLog : ITeamServerRequestLog
    {
        /// <summary>
        /// Expected responses are declared unwanted; unexpected ones are wanted and logged at error
        /// level, like LogError.
        /// </summary>
        public bool ShouldLogExpectedResponses => false;

        public bool ShouldLogUnexpectedResponses => true;

        public void LogError(string logMessage)
        {
            Logging.LogError(logMessage);
        }

        /// <summary>
        /// Still writes at verbose level if called despite the flag above.
        /// </summary>
        public void LogExpectedResponse(string logMessage)
        {
            Logging.LogVerbose(logMessage);
        }

        public void LogUnexpectedResponse(string logMessage)
        {
            Logging.LogError(logMessage);
        }
    }
}
