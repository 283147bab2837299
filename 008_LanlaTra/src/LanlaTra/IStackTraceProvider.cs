using DalteNo.TeamServerMessages.ApplicationActivity;
using System . Collections . Generic ;

namespace LanlaTra
{
    /// <summary>
    /// Service to generate stack trace elements.
    /// </summary>
    public interface IStackTraceProvider
    {
        /// <summary>
        /// autogenerate a stack trace at the time of the call, removing leading elements that don't relate to agent instrumentation or other libraries.
        /// </summary>
        IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace();
    }
}
