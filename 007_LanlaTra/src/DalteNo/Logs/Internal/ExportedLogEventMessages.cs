/*
 * Bundles a read-only list of those event records with a long index and an instance Guid.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Logs.Internal
{
    public record ExportedLogEventMessages(
        IReadOnlyList<ExportedLogEventMessage> Messages,
        long Index,
        System.Guid InstanceId)
    {
    }
}
