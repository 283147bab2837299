/*
 * Five on/off inventory switches whose C# names differ from their serialized keys, with Equals
 * comparing all five.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
    /// <summary>
    /// A class that handles our inventory feature controls 
    /// </summary>
    [DataContract]
    public class InventoryFeatures {
        /// <summary>
        /// Serialized as "analyzeLibraries", so JSON must use that key and not "libraries".
        /// </summary>
        [DataMember(Name = "analyzeLibraries")]
        public bool Libraries { get; set; }

        /// <summary>
        /// The key is "reportActivity"; the property name alone would not match it.
        /// </summary>
        [DataMember(Name = "reportActivity")]
        public bool Activity { get; set; }

        [DataMember(Name = "monitorDatabase")]
        public bool MonitorDb { get; set; }

        [DataMember(Name = "monitorLdap")]
        public bool MonitorLdap { get; set; }

        [DataMember(Name = "monitorWebCalls")]
        public bool MonitorWebCalls { get; set; }

        /// <summary>
        /// Returns false for null or any other runtime type, and true only when all five flags
        /// match; flipping MonitorLdap alone makes two otherwise equal objects unequal.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj == null || GetType() != obj.GetType()) {
                return false;
            }
            if (ReferenceEquals(this, obj)) {
                return true;
            }
            var fts = (InventoryFeatures)obj;
            return Libraries == fts.Libraries
                && Activity == fts.Activity
                && MonitorDb == fts.MonitorDb
                && MonitorLdap == fts.MonitorLdap
                && MonitorWebCalls == fts.MonitorWebCalls;
        }

        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
