/*
 * Agent status values fixed at 0 to 4; Unknown is 0, the default.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public enum V1MetadataAgentStatus
    {
        Unknown = 0,
        Online = 1,
        Degraded = 2,
        Faulted = 3,
        Archived = 4
    }
}
