/*
 * Sends protect attack lines to a syslog server through an NLog target built from the agent's
 * syslog settings. Initialize reads the address, port, facility, connection type and per-outcome
 * severities. It then registers a SyslogTarget with a catch-all rule in the shared NLog
 * configuration and fetches the logger that the three Log methods use, at Fatal, Error and Warn.
 * ConfigChanged re-runs Initialize when syslog is switched on or one of its settings changes.
 */
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Sensors.Loggers;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Net;
using System.Net.Sockets;

namespace LanlaTra.Sensors.Loggers.Protect
{
	public class SyslogLogger : ISyslogLogger
	{
		private readonly IConfig _config;

		public bool Enabled { get; private set; }
		public SyslogTarget SyslogTarget { get; private set; }
		
		private NLog.Logger _sysLogger;
		private NLog.Config.LoggingRule _syslogRule;

		public SyslogLogger(IConfig config)
		{
			_config = config;
			Initialize();
			config.ConfigChanged += ConfigChanged;
		}

		private void Initialize()
		{
			// Both the protect feature and syslog must be enabled; when either is off, nothing is
			// registered here.
			Enabled = _config.GetBoolValue("protect.enable") &&
			          _config.GetBoolValue("agent.security_logger.syslog.enable");

			if (!Enabled)
			{
				Logging.LogDebug("Syslog is disabled.");
				return;
			}

			var ipString = _config.GetStringValue("agent.security_logger.syslog.ip");

			// On an empty or unparsable IP, Enabled stays true but no target is registered, so
			// _sysLogger keeps its earlier value. On a first run that value is null, and the Log
			// methods' null-conditional calls drop every message.
			if (string.IsNullOrEmpty(ipString))
			{
				Logging.LogError("Syslog is enabled with an empty IP Address.");
				return;
			}

			if (!IPAddress.TryParse(ipString, out var ipAddress))
			{
				Logging.LogError("Syslog is enabled with an invalid IP Address - {0}", ipString);
				return;
			}

			// A non-positive configured port falls back to the standard syslog port 514.
			var port = 514;
			var portValue = _config.GetIntValue("agent.security_logger.syslog.port");
			if (portValue <= 0)
			{
				Logging.LogWarning("Syslog is enabled with an invalid port - {0} using default port 514", portValue);
			}
			else
			{
				port = portValue;
			}

			// socketType is always Udp; the separate isTcp flag carries the configured connection
			// type to SyslogTarget.
			var socketType = ProtocolType.Udp;

			var facilityCode = SyslogFacility.Local3;
			var logFacilityCode = _config.GetIntValue("agent.security_logger.syslog.facility");
			// Syslog facility codes run from 0 to 23. An out-of-range value such as 30 keeps
			// Local3.
			if (logFacilityCode < 0 || logFacilityCode > 23)
			{
				Logging.LogWarning("Invalid Syslog FacilityCode supplied, valid range [0 - 23]: supplied [{0}]. The facility code will be set to the default: Local3 [19]", logFacilityCode);
			}
			else
			{
				facilityCode = (SyslogFacility)logFacilityCode;
			}

			var connectionTypeString = _config.GetStringValue("agent.security_logger.syslog.connection_type");
			var tcpProvider = ConfigUtil.ParseSyslogConnectionType(connectionTypeString);
			var isTcp = tcpProvider == SyslogConnectionType.TCP;
			
			var severityExploitedString = _config.GetStringValue("agent.security_logger.syslog.severity_exploited");
			var severityBlockedString = _config.GetStringValue("agent.security_logger.syslog.severity_blocked");
			var severityProbedString = _config.GetStringValue("agent.security_logger.syslog.severity_probed");

			SyslogTarget = new SyslogTarget(
				ipAddress, port, socketType, isTcp, facilityCode, 
				ConfigUtil.ParseSyslogSeverity(severityExploitedString),
				ConfigUtil.ParseSyslogSeverity(severityBlockedString),
				ConfigUtil.ParseSyslogSeverity(severityProbedString));

			Logging.LogDebug("Syslogger created for: {0}:{1} [{2}] facility[{3}]", ipAddress, port, tcpProvider, facilityCode);

			// Only the message text is sent, because ProtectLogsManager already formats the full
			// CEF line.
			SyslogTarget.Layout = "${message}";
			
			var config = CommonLoggersHelper.GetNLogConfiguration();
			// Removing the rule from an earlier Initialize keeps a reconfiguration from leaving an
			// older rule attached to the shared configuration.
			if (_syslogRule != null)
			{
				config.LoggingRules.Remove(_syslogRule);
			}
			config.AddTarget("syslog", SyslogTarget);

			var rule = new NLog.Config.LoggingRule("syslog", NLog.LogLevel.Trace, SyslogTarget);
			config.LoggingRules.Add(rule);
			_syslogRule = rule;

			// Makes loggers that already exist pick up the new rule.
			NLog.LogManager.ReconfigExistingLoggers();

			_sysLogger = NLog.LogManager.GetLogger("syslog", typeof(SyslogTarget));

			Enabled = true;
		}

		/// <summary>
		/// disabled captures the state before this change, so a switch from off to on triggers a
		/// full Initialize even when no other syslog key changed.
		/// </summary>
		private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			var disabled = !Enabled;

			if (e.ChangedValueKeys.Contains("agent.security_logger.syslog.enable"))
			{
				// Only the syslog.enable key is re-read; a change to protect.enable alone leaves
				// Enabled as it was.
				Enabled = _config.GetBoolValue("agent.security_logger.syslog.enable");
			}

			var existingSyslogSettingsChanged = 
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.connection_type") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.facility") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.ip") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.port") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.severity_blocked") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.severity_exploited") ||
				e.ChangedValueKeys.Contains("agent.security_logger.syslog.severity_probed");

			// Turning syslog off only clears Enabled; the NLog rule stays registered, but the Log
			// methods stop sending because each checks Enabled first.
			if (Enabled && (disabled || existingSyslogSettingsChanged))
			{
				Initialize();
			}
		}

		public void LogExploitedMessage(string message)
		{
			if (Enabled)
			{
				_sysLogger?.Fatal(message);
			}
		}

		public void LogBlockedMessage(string message)
		{
			if (Enabled)
			{
				_sysLogger?.Error(message);
			}
		}

		public void LogProbedMessage(string message)
		{
			if (Enabled)
			{
				_sysLogger?.Warn(message);
			}
		}
	}
}
