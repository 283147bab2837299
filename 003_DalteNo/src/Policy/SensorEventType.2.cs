namespace DalteNo.Policy
{
    using global::ProtoBuf;

    /// <summary>
    /// Protobuf writes the numeric value. Keep the existing numbers when adding members, because
    /// value 1 is not assigned.
    /// </summary>
    [ProtoContract]
    public enum SensorEventType
    {
        /// <summary>
        /// Track data as it passes through some user defined function.
        /// </summary>
        [ProtoEnum]
        PROPAGATION = 0,

        [ProtoEnum]
        TAG = 2,

        [ProtoEnum]
        METHOD = 3
    }
}
