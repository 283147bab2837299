using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to protect instrumentation notation
    /// </summary>
    public class AppCreateInstrumentationProtectSettings
    {
        /// <summary>
        /// Nullable so that an absent value can be told apart from an explicit false.
        /// </summary>
        [DataMember(Name = "enable")]
        public bool? Enable { get; set; }
    }
}
