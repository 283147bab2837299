using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Base of the payloads a SensorMessage carries; the includes let protobuf-net write and read
    /// the derived message behind SensorMessage.Payload.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(FindingsMessageDTO))]
    [ProtoInclude(101, typeof(PossibleSecurityControlsMessageDTO))]
    [ProtoInclude(102, typeof(RemoteStatusDTO))]
    [ProtoInclude(103, typeof(AppPoolStatusMessageDTO))]
    [ProtoInclude(104, typeof(ApplicationActivityDTO))]
    [ProtoInclude(105, typeof(ApplicationInventoryDTO))]
    [ProtoInclude(106, typeof(ConfigCheckMessageDTO))]
    [ProtoInclude(107, typeof(ObservedRouteDTO))]
    public abstract class SensorMessageDTO
    {
    }
}
