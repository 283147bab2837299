/*
 * Inventory switches for library analysis, activity reporting and database, LDAP and web-call
 * monitoring. Two property names differ from their wire names: Libraries serializes as
 * "analyzeLibraries" and Activity as "reportActivity". Two instances are equal only when all five
 * flags match, and an instance of a subclass never equals a base one.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public class InventoryFeatures
    {
        [DataMember(Name = "analyzeLibraries")]
        public bool Libraries { get; set; }

        [DataMember(Name = "reportActivity")]
        public bool Activity { get; set; }

        [DataMember(Name = "monitorDatabase")]
        public bool MonitorDb { get; set; }

        [DataMember(Name = "monitorLdap")]
        public bool MonitorLdap { get; set; }

        [DataMember(Name = "monitorWebCalls")]
        public bool MonitorWebCalls { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            var that = (InventoryFeatures) obj;

            return MonitorDb == that.MonitorDb
                   && MonitorLdap == that.MonitorLdap
                   && Libraries == that.Libraries
                   && Activity == that.Activity
                   && MonitorWebCalls == that.MonitorWebCalls;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
