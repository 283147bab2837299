using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// The stack trace of the current sensor event, taken once and shared by the rules that need it.
    /// </summary>
    public interface IStackTraceCache
    {
        IReadOnlyList<string> GetStackTrace();

        IReadOnlyList<ProtectionRuleSampleStackTraceElement> GetProtectStackTrace();
    }
}
