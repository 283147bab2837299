/*
 * Holds the syslog settings for Protect events: on/off, server address and port, facility,
 * connection type, and a severity for each outcome (exploited, blocked, probed). The constructor
 * seeds the facility and severities, and Equals compares all eight fields. IdentifyChangedKeys
 * turns each differing field into an agent.security_logger.syslog key.
 */
using DalteNo.TeamServerMessages.Protect.Syslog;
namespace DalteNo.TeamServerMessages
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;


    [DataContract]
    public class DefendSyslog
    {
        /// <summary>
        /// These defaults apply only when this constructor runs: facility 19, and Alert, Critical
        /// and Error for exploited, blocked and probed. SyslogEnabled stays false, the port 0 and
        /// the address null.
        /// </summary>
        public DefendSyslog()
        {
            this.SyslogFacilityCode = 19;
            this.SyslogSeverityExploited = SyslogSeverity.Alert;
            this.SyslogSeverityBlocked = SyslogSeverity.Critical;
            this.SyslogSeverityProbed = SyslogSeverity.Error;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Syslog is 'on' or 'off'.
        /// </summary>
        [DataMember(Name = "syslogEnabled")]
        public bool SyslogEnabled { get; set; }

        /// <summary>
        /// Gets or sets the IP address of the Syslog server.
        /// </summary>
        [DataMember(Name = "syslogIpAddress")]
        public string SyslogIpAddress { get; set; }

        /// <summary>
        /// Gets or sets the port number of the Syslog server.
        /// </summary>
        [DataMember(Name = "syslogPortNumber")]
        public int SyslogPortNumber { get; set; }

        /// <summary>
        /// Gets or sets the facility code to use in Syslog messages.
        /// </summary>
        [DataMember(Name = "syslogFacilityCode")]
        public int SyslogFacilityCode { get; set; }

        /// <summary>
        /// Gets or sets the type of connection to use when sending Syslog messages.
        /// </summary>
        [DataMember(Name = "syslogConnectionType")]
        public SyslogConnectionType SyslogConnectionType { get; set; }

        /// <summary>
        /// Each of the three severities has its own change key, so changing one severity reports
        /// only that key.
        /// </summary>
        [DataMember(Name = "syslogSeverityExploited")]
        public SyslogSeverity SyslogSeverityExploited { get; set; }

        [DataMember(Name = "syslogSeverityBlocked")]
        public SyslogSeverity SyslogSeverityBlocked { get; set; }

        [DataMember(Name = "syslogSeverityProbed")]
        public SyslogSeverity SyslogSeverityProbed { get; set; }

        /// <summary>
        /// Compares all eight properties. The address uses string ==, so two null addresses are
        /// equal and the comparison is case-sensitive.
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

            var other = (DefendSyslog)obj;

            return
                this.SyslogEnabled == other.SyslogEnabled
                && this.SyslogIpAddress == other.SyslogIpAddress
                && this.SyslogPortNumber == other.SyslogPortNumber
                && this.SyslogFacilityCode == other.SyslogFacilityCode
                && this.SyslogConnectionType == other.SyslogConnectionType
                && this.SyslogSeverityExploited == other.SyslogSeverityExploited
                && this.SyslogSeverityBlocked == other.SyslogSeverityBlocked
                && this.SyslogSeverityProbed == other.SyslogSeverityProbed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Compares each field with other and appends one key per difference to changedKeys,
        /// without clearing the list or checking for duplicates; other must be non-null. The
        /// connection type is checked last here, though it is fifth in Equals, so key order follows
        /// this method. Example: port 514 here and 1514 in other, with everything else equal, adds
        /// only agent.security_logger.syslog.port.
        /// </summary>
        public void IdentifyChangedKeys(DefendSyslog other, List<string> changedKeys)
        {
            if (this.SyslogEnabled != other.SyslogEnabled)
            {
                changedKeys.Add("agent.security_logger.syslog.enable");
            }

            // A null address against a non-null one counts as a change, but two nulls do not.
            if (this.SyslogIpAddress != other.SyslogIpAddress)
            {
                changedKeys.Add("agent.security_logger.syslog.ip");
            }

            if (this.SyslogPortNumber != other.SyslogPortNumber)
            {
                changedKeys.Add("agent.security_logger.syslog.port");
            }

            // The facility is compared as a plain int, so any change, including from the default
            // 19 to 0, adds the facility key.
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
