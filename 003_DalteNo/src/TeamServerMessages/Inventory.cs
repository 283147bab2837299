namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Inventory feature flags from the server. Each flag maps to one configuration key in
    /// IdentifyChangedKeys.
    /// </summary>
    [DataContract]
    public class Inventory
    {
        /// <summary>
        /// Gets or sets a value indicating whether analyze libraries inventory
        /// is enabled on the server.
        /// </summary>
        [DataMember(Name = "analyzeLibraries")]
        public bool Libraries { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether stats/activity collection
        /// is enabled on the server.
        /// </summary>
        [DataMember(Name = "reportActivity")]
        public bool Activity { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether 'monitor database'
        /// inventory is enabled on the server.
        /// </summary>
        [DataMember(Name = "monitorDatabase")]
        public bool MonitorDb { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether 'monitor LDAP'
        /// inventory is enabled on the server.
        /// </summary>
        [DataMember(Name = "monitorLdap")]
        public bool MonitorLdap { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether 'monitor web call'
        /// inventory is enabled on the server.
        /// </summary>
        [DataMember(Name = "monitorWebCalls")]
        public bool MonitorWebCalls { get; set; }

        /// <summary>
        /// Equality requires the same runtime type and compares all five flags by value.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (obj == this)
            {
                return true;
            }

            var other = (Inventory)obj;

            return
                this.Libraries == other.Libraries
                && this.Activity == other.Activity
                && this.MonitorDb == other.MonitorDb
                && this.MonitorLdap == other.MonitorLdap
                && this.MonitorWebCalls == other.MonitorWebCalls;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Appends a key for every flag that differs from other; other must not be null. Keys are
        /// appended and never removed, and the caller owns the list.
        /// </summary>
        public void IdentifyChangedKeys(Inventory other, List<string> changedKeys)
        {
            if (this.Libraries != other.Libraries)
            {
                // The key names below are configuration key paths, and they do not follow the JSON
                // member names: Activity maps to inventory.enable.
                changedKeys.Add("inventory.analyze_libraries");
            }

            if (this.Activity != other.Activity)
            {
                changedKeys.Add("inventory.enable");
            }

            if (this.MonitorDb != other.MonitorDb)
            {
                changedKeys.Add("inventory.inspect_database");
            }

            if (this.MonitorLdap != other.MonitorLdap)
            {
                changedKeys.Add("inventory.inspect_ldap");
            }

            if (this.MonitorWebCalls != other.MonitorWebCalls)
            {
                changedKeys.Add("inventory.inspect_web_calls");
            }
        }
    }
}
