/*
 * Holds syslog forwarding settings: an enabled flag, target address, port, connection type,
 * facility code and a severity for each of five outcome kinds. Initializers set facility 19, Alert
 * for exploited, Notice for blocked and blocked-perimeter, and Warning for probed and suspicious.
 * ProtectFeatures compares its syslog settings by value through Equals.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect.Syslog
{
    [DataContract]
    public class ProtectSyslog
    {
        [DataMember(Name = "syslogEnabled")]
        public bool SyslogEnabled { get; set; }

        [DataMember(Name = "syslogIpAddress")]
        public string SyslogIpAddress { get; set; }

        /// <summary>
        /// The port has no initializer, so it is 0 until set.
        /// </summary>
        [DataMember(Name = "syslogPortNumber")]
        public int SyslogPortNumber { get; set; }

        [DataMember(Name = "syslogConnectionType")]
        public SyslogConnectionType SyslogConnectionType { get; set; }

        /// <summary>
        /// The facility code is 19 on a newly constructed instance unless a caller assigns another
        /// value.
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
        /// Returns false for null or a different runtime type and true for the same reference.
        /// Otherwise it compares all ten properties, in an order that differs from their
        /// declarations. The address compares by ordinal string value, and the enums and ints by
        /// value. Any property added to the class must also be added here, or two settings
        /// differing only in it compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            ProtectSyslog other = (ProtectSyslog) obj;
            return SyslogEnabled == other.SyslogEnabled
                   && SyslogIpAddress == other.SyslogIpAddress
                   && SyslogPortNumber == other.SyslogPortNumber
                   && SyslogSeverityProbed == other.SyslogSeverityProbed
                   && SyslogFacilityCode == other.SyslogFacilityCode
                   && SyslogConnectionType == other.SyslogConnectionType
                   && SyslogSeverityExploited == other.SyslogSeverityExploited
                   && SyslogSeverityBlocked == other.SyslogSeverityBlocked
                   && SyslogSeverityBlockedPerimeter == other.SyslogSeverityBlockedPerimeter
                   && SyslogSeveritySuspicious == other.SyslogSeveritySuspicious;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
