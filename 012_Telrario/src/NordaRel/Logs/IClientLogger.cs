using DalteNo.Utilities;
using NordaRel.Requests;

namespace NordaRel.Logs
{
    public interface IClientLogger
    {
        void Write(ElroBex level, string message, params object[] args);

        void LogTraceFate(TeamServerBaseRequest request, string ruleId);
    }
}
