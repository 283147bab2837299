using System.Runtime.Serialization;
using System.Collections.Generic;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Configuration object for Protect syslog connectivity.
    /// </summary>
    [DataContract]
    public class ProtectSyslog
    {
        /// <summary>
        /// Default constructor to initialize facility code and severity level values.
        /// </summary>
        public ProtectSyslog()
        {
            // These defaults apply only when the constructor runs. Json.NET calls it and then
            // overwrites members present in the input; DataContractSerializer skips constructors,
            // leaving absent members at zero and the enums at their zero value.
            SyslogFacilityCode = 19;
            SyslogSeverityExploited = SyslogSeverity.Alert; // RFC 5424
            SyslogSeverityBlocked = SyslogSeverity.Critical; // RFC 5424
            SyslogSeverityProbed = SyslogSeverity.Error; // RFC 5424
        }

        /// <summary>
        /// Whether syslog logging is turned on or not.
        /// Default is false.
        /// </summary>
        [DataMember(Name = "syslogEnabled")]
        public bool SyslogEnabled { get; set; }

        /// <summary>
        /// Syslog server destination IP address.
        /// </summary>
        /// <remarks>
        /// Must be non-null if syslog logging is turned on.
        /// </remarks>
        [DataMember(Name = "syslogIpAddress")]
        public string SyslogIpAddress { get; set; }

        /// <summary>
        /// Syslog server destination port.
        /// </summary>
        [DataMember(Name = "syslogPortNumber")]
        public int SyslogPortNumber { get; set; }

        /// <summary>
        /// Syslog facility code (see RFC 5424).
        /// Default is 19.
        /// </summary>
        [DataMember(Name = "syslogFacilityCode")]
        public int SyslogFacilityCode { get; set; }

        /// <summary>
        /// Syslog connection type (TCP or UDP).
        /// </summary>
        [DataMember(Name = "syslogConnectionType")]
        public SyslogConnectionType SyslogConnectionType { get; set; }

        /// <summary>
        /// Severity assigned to exploited events (Protect is disabled + rule is set to exploited).
        /// Exploited is the default.  Blocked is the strictest.  Probed is the least strict.
        /// </summary>
        [DataMember(Name = "syslogSeverityExploited")]
        public SyslogSeverity SyslogSeverityExploited { get; set; }

        /// <summary>
        /// Severity assigned to blocked events (Protect is enabled + rule is set to blocked).
        /// Exploited is the default.  Blocked is the strictest.  Probed is the least strict.
        /// </summary>
        [DataMember(Name = "syslogSeverityBlocked")]
        public SyslogSeverity SyslogSeverityBlocked { get; set; }

        /// <summary>
        /// Severity assigned to probed events (Protect is enabled + rule is set to probed).
        /// Exploited is the default.  Blocked is the strictest.  Probed is the least strict.
        /// </summary>
        [DataMember(Name = "syslogSeverityProbed")]
        public SyslogSeverity SyslogSeverityProbed { get; set; }

        /// <summary>
        /// Checks if the provided object is Equal to this object.
        /// </summary>
        public override bool Equals(object obj)
        {
            // The exact type check means a subclass instance is never equal to a plain
            // ProtectSyslog, in either direction.
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            ProtectSyslog other = (ProtectSyslog)obj;

            // Compares the same eight fields that IdentifyChangedKeys reports; a field added to
            // one belongs in the other. The address is compared as an ordinal string, so null
            // equals null but differs from an empty string.
            return this.SyslogEnabled == other.SyslogEnabled &&
                   this.SyslogIpAddress == other.SyslogIpAddress &&
                   this.SyslogPortNumber == other.SyslogPortNumber &&
                   this.SyslogFacilityCode == other.SyslogFacilityCode &&
                   this.SyslogConnectionType == other.SyslogConnectionType &&
                   this.SyslogSeverityExploited == other.SyslogSeverityExploited &&
                   this.SyslogSeverityBlocked == other.SyslogSeverityBlocked &&
                   this.SyslogSeverityProbed == other.SyslogSeverityProbed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Identifies the configuration keys that have changed.
        /// </summary>
        public void IdentifyChangedKeys(ProtectSyslog other, List<string> changedKeys)
        {
            // other must not be null. Keys are appended to changedKeys without clearing it or
            // checking for duplicates, so calling twice adds each key twice; connection type is
            // always added last.
            if (this.SyslogEnabled != other.SyslogEnabled)
            {
                changedKeys.Add("agent.security_logger.syslog.enable");
            }

            // A null and an empty address count as different, so switching between them reports
            // the ip key.
            if (this.SyslogIpAddress != other.SyslogIpAddress)
            {
                changedKeys.Add("agent.security_logger.syslog.ip");
            }

            if (this.SyslogPortNumber != other.SyslogPortNumber)
            {
                changedKeys.Add("agent.security_logger.syslog.port");
            }

            if (this.SyslogFacilityCode != other.SyslogFacilityCode)
            {
                changedKeys.Add("agent.security_logger.syslog.facility");
            }

            if (this.SyslogSeverityExploited != other.SyslogSeverityExploited)
            {
                changedKeys.Add("agent.security_logger.syslog.severity_exploited");
            }
            if (this.SyslogSeverityBlocked != other.SyslogSeverityBlocked)
            {
                changedKeys.Add("agent.security_logger.syslog.severity_blocked");
            }
            if (this.SyslogSeverityProbed != other.SyslogSeverityProbed)
            {
                changedKeys.Add("agent.security_logger.syslog.severity_probed");
            }

            if (this.SyslogConnectionType != other.SyslogConnectionType)
            {
                changedKeys.Add("agent.security_logger.syslog.connection_type");
            }
        }
    }
}
