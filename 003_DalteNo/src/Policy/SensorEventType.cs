using ProtoBuf;

namespace DalteNo.Policy
{
    ///
    /// <summary>SensorEventType message definition class.</summary>
    ///
    [ProtoContract]
    public enum SensorEventType
    {
        /// <summary>
        /// Reserved as handler null default.
        /// </summary>
        [ProtoEnum]
        PROPAGATION = 0,

        /// <summary>reserved because sources will be crn values in the future.</summary>
        [ProtoEnum]
        TAG = 2,

        /// <summary>Method message definition value.</summary>
        [ProtoEnum]
        METHOD = 3,
    }
}
