using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Shared
{
    /// <summary>
    /// Supplies stack traces for rule findings and exclusion checks.
    /// </summary>
    public interface IStackTraceProvider
    {
        /// <summary>
        /// Generates a stack trace in the format Protect expects and excludes our code frames.
        /// </summary>
        IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace();
    }
}
