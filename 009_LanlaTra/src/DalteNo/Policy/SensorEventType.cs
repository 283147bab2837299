using ProtoBuf;

namespace DalteNo.Policy
{
    /// <summary>
    /// Kind of assessment event raised by a sensor
    /// </summary>
    [ProtoContract]
    public enum SensorEventType
    {
        /// <summary>
        /// Values are the protobuf wire numbers; there is no member with value 1, and existing
        /// numbers must not be reused or renumbered.
        /// </summary>
        [ProtoEnum]
        PROPAGATION = 0,

        [ProtoEnum]
        TAG = 2,

        [ProtoEnum]
        METHOD = 3
    }
}
