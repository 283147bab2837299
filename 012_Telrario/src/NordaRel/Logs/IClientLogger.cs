/*
 * Declares a logger for formatted messages at a level and for a request with a rule id.
 */
using DalteNo.Utilities;
using NordaRel.Requests;

namespace NordaRel.Logs
{
    public interface IClientLogger
    {
        void Write(LoggingLevel level, string message, params object[] args);

        void LogTraceFate(TeamServerBaseRequest request, string ruleId);
    }
}
