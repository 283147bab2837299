using DalteNo.TeamServer;
using DalteNo.Utilities;
using NordaRel.Requests;

namespace NordaRel.Logs
{
    public interface ITeamServerRequestLog
    {
        /// <summary>
        /// Is this confidential to allow accessing the request body?
        /// </summary>
        bool ShouldLogExpectedResponses { get; }

        /// <summary>
        /// For 500 errors that aren't associated with any known agent exceptions
        ///    These require the request body as well
        /// </summary>
        bool ShouldLogUnexpectedResponses { get; }

        void LogExpectedResponse(string logMessage);

        void LogUnexpectedResponse(string logMessage);

        void LogError(string logMessage);
    }
}
