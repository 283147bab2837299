/*
 * Protobuf-serialized message type codes. The values are explicit and sparse, with gaps at 1 to 2,
 * 5 to 9 and 14, so they form a wire contract and must not be renumbered.
 */
using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public enum ProfilerMessageType
    {
        None = 0,
        Profiler_ServerStartup = 3,
        Profiler_Status = 4,
        Sensors_GetConfig = 10,
        Sensors_GetConfigUpdate = 11,
        Sensors_AppPoolStatus = 12,
        Sensors_NewFinding = 13,
        Sensors_ApplicationActivity = 15,
        Sensors_ApplicationUpdate = 16,
        Sensors_PotentialSecurityControl = 17,
        Sensors_RemoteStatusMessage = 18,
        Sensors_Initialization = 19,
        Sensors_ObservedRoute = 20,
        Sensors_ApplicationInventory = 21
    }
}
