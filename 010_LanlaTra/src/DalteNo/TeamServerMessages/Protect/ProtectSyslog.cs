/*
 * Holds the syslog settings for security event reporting as a data contract, whose members
 * serialize under the camelCase names given in their attributes. Equals compares every setting
 * field by field. IdentifyChangedKeys compares against another instance and appends a dotted
 * configuration key to a caller-supplied list for each setting it checks that differs.
 */
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Protect.Syslog;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectSyslog
    {
        /// <summary>
        /// The initializers give a newly constructed instance facility 19, Alert for exploited,
        /// Notice for blocked and perimeter-blocked, and Warning for probed and suspicious.
        /// </summary>
        [DataMember(Name = "syslogFacilityCode")]
        public int SyslogFacilityCode { get; set; } = 19;

        [DataMember(Name = "syslogSeverityExploited")]
        public SyslogSeverity SyslogSeverityExploited { get; set; } = SyslogSeverity.Alert;

        [DataMember(Name = "syslogSeverityBlocked")]
        public SyslogSeverity SyslogSeverityBlocked { get; set; } = SyslogSeverity.Notice;

        [DataMember(Name = "syslogSeverityBlockedPerimeter")]
        public SyslogSeverity SyslogSeverityBlockedPerimeter { get; set; } = SyslogSeverity.Notice;

        [DataMember(Name = "syslogSeverityProbed")]
        public SyslogSeverity SyslogSeverityProbed { get; set; } = SyslogSeverity.Warning;
        
        [DataMember(Name = "syslogSeveritySuspicious")]
        public SyslogSeverity SyslogSeveritySuspicious { get; set; } = SyslogSeverity.Warning;

        /// <summary>
        /// Enabled, address, port and connection type have no initializer, so they start at false,
        /// null, 0 and the enum's zero value.
        /// </summary>
        [DataMember(Name = "syslogEnabled")]
        public bool SyslogEnabled { get; set; }

        [DataMember(Name = "syslogIpAddress")]
        public string SyslogIpAddress { get; set; }

        [DataMember(Name = "syslogPortNumber")]
        public int SyslogPortNumber { get; set; }

        [DataMember(Name = "syslogConnectionType")]
        public SyslogConnectionType SyslogConnectionType { get; set; }

        /// <summary>
        /// Two instances are equal only if their runtime types match exactly and all ten settings
        /// are equal. The IP address is compared by string value, so the same address written with
        /// different formatting counts as different.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // This is reached only for a non-null object of the same type, and the same reference
            // skips the field comparison.
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var other = (ProtectSyslog)obj;
            
            return SyslogEnabled == other.SyslogEnabled &&
                   SyslogIpAddress == other.SyslogIpAddress &&
                   SyslogPortNumber == other.SyslogPortNumber &&
                   SyslogFacilityCode == other.SyslogFacilityCode &&
                   SyslogSeverityExploited == other.SyslogSeverityExploited &&
                   SyslogSeverityBlocked == other.SyslogSeverityBlocked &&
                   SyslogSeverityBlockedPerimeter == other.SyslogSeverityBlockedPerimeter &&
                   SyslogSeverityProbed == other.SyslogSeverityProbed &&
                   SyslogSeveritySuspicious == other.SyslogSeveritySuspicious &&
                   SyslogConnectionType == other.SyslogConnectionType;
        }

        public override int GetHashCode() => base.GetHashCode();
        
        /// <summary>
        /// other must be non-null, because its properties are read without a check. The list is
        /// only appended to, never cleared, so keys from earlier calls remain, and comparing two
        /// identical instances adds nothing.
        /// </summary>
        public void IdentifyChangedKeys(ProtectSyslog other, System.Collections.Generic.List<string> changedKeys)
        {
            if (SyslogEnabled != other.SyslogEnabled) changedKeys.Add("agent.security_logger.syslog.enable");
            if (SyslogIpAddress != other.SyslogIpAddress) changedKeys.Add("agent.security_logger.syslog.ip");
            if (SyslogPortNumber != other.SyslogPortNumber) changedKeys.Add("agent.security_logger.syslog.port");
            if (SyslogFacilityCode != other.SyslogFacilityCode) changedKeys.Add("agent.security_logger.syslog.facility");
            if (SyslogSeverityExploited != other.SyslogSeverityExploited) changedKeys.Add("agent.security_logger.syslog.severity_exploited");
            if (SyslogSeverityBlocked != other.SyslogSeverityBlocked) changedKeys.Add("agent.security_logger.syslog.severity_blocked");
            if (SyslogSeverityProbed != other.SyslogSeverityProbed) changedKeys.Add("agent.security_logger.syslog.severity_probed");
            if (SyslogConnectionType != other.SyslogConnectionType) changedKeys.Add("agent.security_logger.syslog.connection_type");
        }
    }
}
