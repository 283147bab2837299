/*
 * Carries the syslog output settings for protect events as a JSON data contract: an on/off switch,
 * a destination address and port, a facility, a connection type and a severity for each event
 * outcome. Equals compares all ten settings by value. IdentifyChangedKeys compares this instance
 * with another and appends configuration key names for settings that differ to a list the caller
 * supplies.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Telrario.Services.Rest.Response;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class ProtectSyslog
    {
        public ProtectSyslog()
        {
        }

        [DataMember(Name = "syslogEnabled")]
        public bool SyslogEnabled { get; set; }

        [DataMember(Name = "syslogIpAddress")]
        public string SyslogIpAddress { get; set; }

        [DataMember(Name = "syslogPortNumber")]
        public int SyslogPortNumber { get; set; }

        // By default, the syslog is set as Local3 facility, which correspond to integer 19.
        //  See https://en.wikipedia.org/wiki/Syslog for more details.
        [DataMember(Name = "syslogFacilityCode")]
        public int SyslogFacilityCode { get; set; } = 19;

        [DataMember(Name = "syslogConnectionType")]
        public SyslogConnectionType SyslogConnectionType { get; set; }

        /// <summary>
        /// By default, exploited events get Alert, blocked and perimeter-blocked events get Notice,
        /// and probed and suspicious events get Warning.
        /// </summary>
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

        public override bool Equals(object obj)
        {
            // The exact GetType match rejects subclasses as well as unrelated types. Because it
            // runs before the reference check, a null or mismatched argument returns false
            // straight away.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            else if (ReferenceEquals(this, obj))
            {
                return true;
            }
            else
            {
                var o = (ProtectSyslog)obj;

                // SyslogIpAddress is compared by string value, so a null address and an empty one
                // count as different.
                return (SyslogEnabled == o.SyslogEnabled &&
                        SyslogIpAddress == o.SyslogIpAddress &&
                        SyslogPortNumber == o.SyslogPortNumber &&
                        SyslogFacilityCode == o.SyslogFacilityCode &&
                        SyslogConnectionType == o.SyslogConnectionType &&
                        SyslogSeverityExploited == o.SyslogSeverityExploited &&
                        SyslogSeverityBlocked == o.SyslogSeverityBlocked &&
                        SyslogSeverityBlockedPerimeter == o.SyslogSeverityBlockedPerimeter &&
                        SyslogSeverityProbed == o.SyslogSeverityProbed &&
                        SyslogSeveritySuspicious == o.SyslogSeveritySuspicious);

            }
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return base.GetHashCode();
            }
        }

        /// <summary>
        /// Identifies the variables that have changed.
        /// </summary>
        public void IdentifyChangedKeys(ProtectSyslog other, List<string> changedKeys)
        {
            // other must be non-null, since its properties are read directly. changedKeys is only
            // appended to and never cleared, so one list can gather keys from several comparisons,
            // and calling this twice with the same list adds the same keys twice.
            if (SyslogEnabled != other.SyslogEnabled)
                changedKeys.Add("agent.security_logger.syslog.enable");

            if (SyslogIpAddress != other.SyslogIpAddress)
                changedKeys.Add("agent.security_logger.syslog.ip");

            if (SyslogPortNumber != other.SyslogPortNumber)
                changedKeys.Add("agent.security_logger.syslog.port");

            if (SyslogFacilityCode != other.SyslogFacilityCode)
                changedKeys.Add("agent.security_logger.syslog.facility");

            if (SyslogSeverityExploited != other.SyslogSeverityExploited)
                changedKeys.Add("agent.security_logger.syslog.severity_exploited");

            if (SyslogSeverityBlocked != other.SyslogSeverityBlocked)
                changedKeys.Add("agent.security_logger.syslog.severity_blocked");

            if (SyslogSeverityProbed != other.SyslogSeverityProbed)
                changedKeys.Add("agent.security_logger.syslog.severity_probed");

            // Keys are appended in the order of these checks, so when several settings differ, the
            // connection type key comes after the severity keys.
            if (SyslogConnectionType != other.SyslogConnectionType)
                changedKeys.Add("agent.security_logger.syslog.connection_type");

        }
    }
}
