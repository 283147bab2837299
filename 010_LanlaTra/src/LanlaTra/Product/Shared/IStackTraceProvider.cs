using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Shared
{
    /// <summary>
    /// Provides the stack trace at the time the provider is called, so that a rule can report
    /// where in program flow it gathered its information.
    /// </summary>
    public interface IStackTraceProvider
    {
        /// <summary>
        /// Captures the current stack each call, so call it at the point being reported.
        /// </summary>
        IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace();
    }
}
