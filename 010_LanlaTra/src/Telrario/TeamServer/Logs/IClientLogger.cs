using Telrario.TeamServer.Requests;

namespace Telrario.TeamServer.Logs
{
    /// <summary>
    /// Abstracts a client logger used to log informational messages.
    /// </summary>
    public interface IClientLogger
    {
        /// <summary>
        /// ruleId identifies the rule, and the fate value comes from TraceRequestFate.
        /// </summary>
        void LogTraceFate(TeamServerBaseRequest request, string ruleId);
    }
}
