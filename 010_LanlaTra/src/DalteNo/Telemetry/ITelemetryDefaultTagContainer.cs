/*
 * Async access to default telemetry tags and a machine id, with flags saying whether each is
 * already cached; disposable, and tokens default to none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
    public interface ITelemetryDefaultTagContainer : IDisposable
    {
        bool AreTagsCached { get; }
        bool IsMachineIdCached { get; }
        Task<IReadOnlyDictionary<string, string>> GetDefaultTags(CancellationToken cancellationToken = default);
        Task<string> GetMachineId(CancellationToken cancellationToken = default);
    }
}
