using System;
using System.Collections.Generic;

namespace LanlaTra.Telemetry.Performance
{
    /// <summary>
    /// Interface for accessing agent runtime OS configuration data to be included in performance telemetry tags.
    /// </summary>
    public interface IPerformanceDefaultTagContainer : IDisposable
    {
        /// <summary>
        /// Read-only access to internal default performance tags.
        /// </summary>
        IReadOnlyDictionary<string, string> GetDefaultTags();
    }
}
