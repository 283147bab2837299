using System.Runtime.Serialization;

namespace DalteNo.Insights.Models
{
    /// <summary>
    /// Future proofing, currently only Finding is supported but keeping this class in
    /// here to help migration support work if needed.
    /// </summary>
    public enum InsightType
    {
        /// <summary>
        /// Serialized as the lowercase text "finding" rather than the enum name or number.
        /// </summary>
        [EnumMember(Value = "finding")]
        Finding,
    }
}
