using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Serialization object to handle instrumentation settings
    /// </summary>
    public class AppCreateInstrumentationSettings
    {
        /// <summary>
        /// May be null when no protect instrumentation settings are given.
        /// </summary>
        [DataMember(Name = "protect")]
        public AppCreateInstrumentationProtectSettings Protect { get; set; }
    }
}
