/*
 * Formats protect-rule, blacklist, bot-block and virtual-patch events as CEF text lines and passes
 * them to the security file logger and, for attacks, also to the syslog logger. Each public method
 * first checks the target logger's level or enabled flag, so no string is built when nothing would
 * be written. It then composes a readable message and hands it to BuildLogBase, which escapes it
 * and wraps it with a timestamp, host IPv4 address, CEF header, agent version and fields from the
 * current request. The caller then appends the outcome field. User-supplied names and values pass
 * through SanitizeForLog, and values on the trace and attack paths are first offered to the
 * data-masking manager.
 */
using LanlaTra.Model;
using LanlaTra.Sensors.Loggers;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace LanlaTra.Sensors.Loggers.Protect
{
	/// <summary>
	/// Class used to log protect events in CEF format to the security log and syslog.
	/// </summary>
	public class ProtectLogsManager : IProtectLogsManager
	{
		/// <summary>
		/// Both statics are filled during type initialization, while the field is still null, so
		/// each getter does its lookup once and later calls from BuildLogBase return the cached
		/// string.
		/// </summary>
		private static string hostAddress = GetHostAddress();
		private static string agentVersion = GetAgentVersion();

		private readonly IRequestContext _requestContext;

		private readonly ISecurityFileLogger _securityFileLogger;
		private readonly ISyslogLogger _syslogLogger;
		private readonly IDataMaskingManager _dataMaskingManager;

		/// <summary>
		/// Cap on user-supplied text in a log line: SanitizeForLog truncates to this many
		/// characters, and it is also the initial StringBuilder capacity for attack messages.
		/// </summary>
		private const int MaximumLogCaptureSize = 256;
		/// <summary>
		/// Estimated length of the fixed parts of a CEF line. It is added to the message and
		/// request lengths only to size the StringBuilder up front; longer lines still grow it.
		/// </summary>
		private const int StaticLogLength = 200;

		/// <summary>
		/// Month abbreviation, day, year and 24-hour time with milliseconds, written in local time
		/// by BuildLogBase.
		/// </summary>
		private const string DateFormat = "MMM dd yyyy HH:mm:ss.fff";
		private const string CefNoValuePlaceholder = "-";

		// cef defined values
		private const string CefHeader = "CEF:0|Northwind Labs|Northwind Agent|";
		private const char CefBar = '|';
		private const string CefAppName = "app";
		private const string CefBlacklistId = "bli";
		private const string CefBotBlockId = "bbi";
		private const string CefVirtualPatchId = "vpi";
		private const string CefLogEnhancerId = "lei";
		private const string CefProtectionRuleId = "pri";

		// cef extension field names
		private const string CefSourceIp = "src";
		private const string CefSourcePort = "spt";
		private const string CefRequest = "request";
		private const string CefRequestMethod = "requestMethod";
		/// <summary>
		/// Includes the '=' so callers append only the outcome word (INEFFECTIVE, BLOCKED or
		/// EXPLOITED) after it.
		/// </summary>
		private const string CefOutcome = "outcome=";
		private const string Ineffective = "INEFFECTIVE";
		private const string Exploited = "EXPLOITED";
		private const string Blocked = "BLOCKED";

		/// <summary>
		/// Static value, used when ProtectionRule.LogEnhancerLog == false. <para />
		/// <para /><see href="https://community.microfocus.com/cyberres/micro_focus_security/w/kb/14743/cef-configuration-guide#start-of-content"/>
		/// <para /><see href="https://community.microfocus.com/cyberres/micro_focus_security/w/kb/11121/arcsight-common-event-format-cef-guide#descriptions"/>
		/// </summary>
		private const string CefOutcomeSuccess = "outcome=success";

		private const string ProtRuleConfirmedAttackMsg = " had a value that successfully exploited ";
		private const string ProtRuleAttemptedAttackMsg = " had a value that matched a signature for, but did not successfully exploit, ";
		private const string ProtRuleConfirmedSignatureMsg = " had a value that matched an attack signature for ";
		private const string ProtRulePotentialSignatureMsg = " had a value worth watching for an attack signature for ";
		private const string ProtRuleSafeSignatureMsg = " had a safe value that did not match an attack signature for ";
		private const string ProtRuleDivider = " - ";

		private const string LoggerName = "Northwind";

		private const string PatternLayout = "%m%n";

		private const int MaxParameters = 10;
		private const string Object = "{{O}}";
		private const string Method = "{{M}}";
		private const string ObjectClass = "{{O.class}}";
		private const string Return = "{{R}}";
		private const string ReturnClass = "{{R.class}}";
		private const string ParameterStart = "{{P";

		public ProtectLogsManager(
			IRequestContext requestContext, 
			ISecurityFileLogger securityFileLogger, 
			ISyslogLogger syslogLogger, 
			IDataMaskingManager dataMaskingManager)
		{
			_requestContext = requestContext;
			_securityFileLogger = securityFileLogger;
			_syslogLogger = syslogLogger;
			_dataMaskingManager = dataMaskingManager;
		}

		public void LogNoAttackSignatureMatch(string ruleId, string inputType, string name, string value)
		{
			// Safe-value events are written only at trace level and never to syslog; the
			// null-conditional check lets the class run without a security file logger.
			if (_securityFileLogger?.IsTraceEnabled() == true)
			{
				// This trace path and the attack logs apply data masking; the other signature
				// events write the sanitized raw value.
				var message = inputType + " " + SanitizeForLog(name) + ProtRuleSafeSignatureMsg + ruleId + ProtRuleDivider + GetValueWithDataMaskingApplied(name, value, null, UserInputType.UNKNOWN);
				var fullLog = BuildLogBase(LogType.PROTECTION, LogLevel.TRACE, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);
				fullLog.Append(' ');
				fullLog.Append(CefOutcomeSuccess);
				var logMessage = fullLog.ToString();
				_securityFileLogger.Log(LogLevel.TRACE, logMessage);
			}
		}

		/// <summary>
		/// Confirmed and potential signature matches share the same debug-level path and differ
		/// only in the phrase placed between the name and the rule id.
		/// </summary>
		public void LogConfirmedAttackSignatureMatch(string ruleId, string inputType, string name, string value)
		{
			if (_securityFileLogger?.IsDebugEnabled() == true)
			{
				var message = inputType + " " + SanitizeForLog(name) + ProtRuleConfirmedSignatureMsg + ruleId + ProtRuleDivider + SanitizeForLog(value);
				var fullLog = BuildLogBase(LogType.PROTECTION, LogLevel.DEBUG, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);
				fullLog.Append(' ');
				fullLog.Append(CefOutcomeSuccess);
				var logMessage = fullLog.ToString();
				_securityFileLogger.Log(LogLevel.DEBUG, logMessage);
			}
		}

		public void LogPotentialAttackSignatureMatch(string ruleId, string inputType, string name, string value)
		{
			if (_securityFileLogger?.IsDebugEnabled() == true)
			{
				var message = inputType + " " + SanitizeForLog(name) + ProtRulePotentialSignatureMsg + ruleId + ProtRuleDivider + SanitizeForLog(value);
				var fullLog = BuildLogBase(LogType.PROTECTION, LogLevel.DEBUG, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);
				fullLog.Append(' ');
				fullLog.Append(CefOutcomeSuccess);
				var logMessage = fullLog.ToString();
				_securityFileLogger.Log(LogLevel.DEBUG, logMessage);
			}
		}

		public void LogAttemptedAttack(string ruleId, UserInputDTM input)
		{
			// Each destination is checked separately, so the message is built once when either is
			// active and then sent only where enabled.
			var isWarnLoggingEnabled = _securityFileLogger?.IsWarnEnabled() == true;
			var isSyslogEnabled = _syslogLogger?.Enabled == true;

			if (isWarnLoggingEnabled || isSyslogEnabled)
			{
				var message = new StringBuilder(MaximumLogCaptureSize);

				// Without an input sample the message names only the rule, as in 'An unsuccessful
				// attack was detected against <ruleId>'.
				if (input != null)
				{
					message.Append(GetIntroduction(input.Type));
					message.Append(' ');
					message.Append(SanitizeForLog(input.Name));
					message.Append(ProtRuleAttemptedAttackMsg);
					message.Append(ruleId);
					message.Append(ProtRuleDivider);
					message.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
				}
				else
				{
					message.Append("An unsuccessful attack was detected against ");
					message.Append(ruleId);
				}

				// _securityFileLogger may be null for syslog-only use, in which case no application
				// name is logged.
				var fullMessage = BuildLogBase(LogType.PROTECTION, LogLevel.WARN, message.ToString(), CefProtectionRuleId, ruleId, _securityFileLogger?.Application);
				fullMessage.Append(' ');
				// Attempted attacks always carry outcome=INEFFECTIVE and reach syslog through the
				// probed channel.
				fullMessage.Append(CefOutcome);
				fullMessage.Append(Ineffective);
				var logMessage = fullMessage.ToString();

				if (isWarnLoggingEnabled)
				{
					_securityFileLogger.Log(LogLevel.WARN, logMessage);
				}
				if (isSyslogEnabled)
				{
					_syslogLogger.LogProbedMessage(logMessage);
				}
			}
		}

		public void LogSuccessfulAttack(string ruleId, ProtectRuleSampleDTM sample)
		{
			var isWarnLoggingEnabled = _securityFileLogger?.IsWarnEnabled() == true;
			var isSyslogEnabled = _syslogLogger?.Enabled == true;

			// Unlike LogAttemptedAttack, this sends nothing, not even to syslog, when there is no
			// security file logger, because its Application is read below. sample must be
			// non-null, since sample.Input and sample.Blocked are read directly.
			if (_securityFileLogger != null && 
				(isWarnLoggingEnabled || isSyslogEnabled))
			{
				var input = sample.Input;
				var message = new StringBuilder(MaximumLogCaptureSize);

				if (input != null)
				{
					message.Append(GetIntroduction(input.Type));
					message.Append(' ');
					// An input without a name is labelled by its type. For example, a nameless URI
					// input reads 'The URI URI had a value that successfully exploited ...', while
					// masking still receives the null name.
					var name = input.Name ?? input.Type.ToString();
					message.Append(SanitizeForLog(name));
					message.Append(ProtRuleConfirmedAttackMsg);
					message.Append(ruleId);
					message.Append(ProtRuleDivider);
					message.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
				}
				else
				{
					message.Append("An effective attack was detected against ");
					message.Append(ruleId);
				}

				var fullMessage = BuildLogBase(LogType.PROTECTION, LogLevel.WARN, message.ToString(), CefProtectionRuleId, ruleId, _securityFileLogger.Application);
				fullMessage.Append(' ');
				fullMessage.Append(CefOutcome);
				// The blocked flag selects both the outcome word and the syslog channel below:
				// blocked goes to LogBlockedMessage, otherwise LogExploitedMessage.
				fullMessage.Append(sample.Blocked ? Blocked : Exploited);
				var logMessage = fullMessage.ToString();

				if (isWarnLoggingEnabled)
				{
					_securityFileLogger.Log(LogLevel.WARN, logMessage);
				}
				if (isSyslogEnabled)
				{
					if (sample.Blocked)
					{
						_syslogLogger.LogBlockedMessage(logMessage);
					}
					else
					{
						_syslogLogger.LogExploitedMessage(logMessage);
					}
				}
			}
		}

		public void LogIPBlacklistMatch(string blacklistId, string message)
		{
			// The CEF severity field records WARN, but the file logger receives the line at DEBUG
			// level, so it appears only when debug is enabled; the same holds for bot blocks and
			// virtual patches.
			if (_securityFileLogger?.IsDebugEnabled() == true)
			{
				var fullMessage = BuildLogBase(LogType.PROTECTION, LogLevel.WARN, message, CefBlacklistId, blacklistId, _securityFileLogger.Application);
				fullMessage.Append(' ');
				fullMessage.Append(CefOutcomeSuccess);
				var logMessage = fullMessage.ToString();
				_securityFileLogger.Log(LogLevel.DEBUG, logMessage);
			}
		}

		public void LogBotBlock(string message)
		{
			if (_securityFileLogger?.IsDebugEnabled() == true)
			{
				// Bot blocks use a fixed label as the bbi value instead of a caller-supplied id.
				var fullMessage = BuildLogBase(LogType.PROTECTION, LogLevel.WARN, message, CefBotBlockId, "Northwind Bot Blocker", _securityFileLogger.Application);
				fullMessage.Append(' ');
				fullMessage.Append(CefOutcomeSuccess);
				var logMessage = fullMessage.ToString();
				_securityFileLogger.Log(LogLevel.DEBUG, logMessage);
			}
		}

		public void LogVirtualPatch(string virtualPatchId, string message)
		{
			if (_securityFileLogger?.IsDebugEnabled() == true)
			{
				var fullMessage = BuildLogBase(LogType.PROTECTION, LogLevel.WARN, message, CefVirtualPatchId, virtualPatchId, _securityFileLogger.Application);
				fullMessage.Append(' ');
				fullMessage.Append(CefOutcomeSuccess);
				var logMessage = fullMessage.ToString();
				_securityFileLogger.Log(LogLevel.DEBUG, logMessage);
			}
		}

		/// <summary>
		/// Maps an input type to the opening words of the message. Name and value variants of
		/// cookies, parameters and JSON share one phrase, and any type not listed falls back to
		/// 'The input'.
		/// </summary>
		private static string GetIntroduction(UserInputType type)
		{
			switch (type)
			{
				case UserInputType.BODY_SEGMENT:
					return "The body segment";
				case UserInputType.COOKIE_VALUE:
				case UserInputType.COOKIE_NAME:
					return "The cookie";
				case UserInputType.HEADER_VALUE:
					return "The header";
				case UserInputType.PARAMETER_NAME:
				case UserInputType.PARAMETER_VALUE:
					return "The parameter";
				case UserInputType.QUERY_STRING:
					return "The querystring";
				case UserInputType.URI:
					return "The URI";
				case UserInputType.TRANSCODED_REQUEST_BODY_SEGMENT:
					return "The socket";
				case UserInputType.JSON_KEY:
				case UserInputType.JSON_VALUE:
					return "The JSON";
				case UserInputType.MULTIPART_CONTENT_TYPE:
					return "The content-type of the multipart";
				case UserInputType.MULTIPART_PART:
					return "The value of the multipart";
				case UserInputType.DWR_PARAMETER:
					return "The DWR parameter";
				case UserInputType.MULTIPART_PART_FIELD_NAME:
					return "The multipart field name";
				case UserInputType.MULTIPART_NAME:
					return "The multipart name";
				case UserInputType.XML:
					return "The XML";
				default:
					return "The input";
			}
		}
		
		/// <summary>
		/// Builds every part of the CEF line except the outcome. The line ends right after the app
		/// value with no trailing space, so each caller appends a space before the outcome.
		/// </summary>
		private StringBuilder BuildLogBase(LogType type, LogLevel level, string message, string idMarker, string id, AppInfo application)
		{
			if (message == null)
			{
				message = string.Empty;
			}
			// Backslashes are doubled before bars are escaped; in the other order, the backslash
			// added for each bar would itself be doubled. Example: a|b\c becomes a\|b\\c.
			if (!string.IsNullOrEmpty(message))
			{
				message = message.Replace("\\", "\\\\");
				message = message.Replace(CefBar.ToString(), "\\|");
			}
			var appName = string.Empty;
			if (application != null)
			{
				appName = application.AppName;
			}
			// With no current request, src, spt, request and requestMethod all stay '-'.
			var requestContext = _requestContext.Current;
			var request = CefNoValuePlaceholder;
			var sourceIp = CefNoValuePlaceholder;
			var sourcePort = CefNoValuePlaceholder;
			var requestMethod = CefNoValuePlaceholder;
			if (requestContext != null)
			{
				// CEF extensions are separated by spaces, so spaces in the URI are replaced; /a b
				// becomes /a<space>b and is read as one value.
				request = requestContext.Uri.Replace(" ", "<space>");
				sourceIp = requestContext.ProtectContext.LogSource;
				sourcePort = requestContext.Port.ToString();
				requestMethod = requestContext.Method;
			}
			var fullMessage = new StringBuilder(StaticLogLength + message.Length + request.Length);

			fullMessage.Append(DateTime.Now.ToString(DateFormat));
			fullMessage.Append(' '); // some parsers don't allow multiple delimiters

			// Returns the cached static, so DNS is not queried for each line.
			fullMessage.Append(GetHostAddress());
			fullMessage.Append(' '); // some parsers don't allow multiple delimiters

			fullMessage.Append(CefHeader);
			fullMessage.Append(GetAgentVersion());
			fullMessage.Append(CefBar);
			fullMessage.Append(type);
			fullMessage.Append(CefBar);
			fullMessage.Append(message);
			fullMessage.Append(CefBar);
			fullMessage.Append(level);
			fullMessage.Append(CefBar);
			fullMessage.Append(idMarker); // log enhancer id, vp id, etc
			fullMessage.Append('=');
			fullMessage.Append(id);
			fullMessage.Append(' ');

			// CEF extensions
			fullMessage.Append(CefSourceIp);
			fullMessage.Append('=');
			fullMessage.Append(sourceIp);
			fullMessage.Append(' ');
			fullMessage.Append(CefSourcePort);
			fullMessage.Append('=');
			fullMessage.Append(sourcePort);
			fullMessage.Append(' ');

			fullMessage.Append(CefRequest);
			fullMessage.Append('=');
			fullMessage.Append(request);
			fullMessage.Append(' ');

			fullMessage.Append(CefRequestMethod);
			fullMessage.Append('=');
			fullMessage.Append(requestMethod);
			fullMessage.Append(' ');

			fullMessage.Append(CefAppName);
			fullMessage.Append('=');
			// With no application this writes 'app=' with an empty value.
			fullMessage.Append(appName);

			// outcome will be added by the caller

			return fullMessage;
		}

		/// <summary>
		/// A value from the masking manager is returned unchanged. Otherwise the raw value is
		/// truncated and stripped of line breaks. name and userInput may be null.
		/// </summary>
		private string GetValueWithDataMaskingApplied(string name, string value, UserInputDTM userInput, UserInputType valueType)
		{
			if (_dataMaskingManager.TryGetMaskedValue(name, userInput, valueType, out var maskedValue))
			{
				return maskedValue;
			}
			return SanitizeForLog(value);
		}

		/// <summary>
		/// Resolves the local host name to its address list; a DNS SocketException is treated as an
		/// empty list.
		/// </summary>
		private static string GetHostAddress()
		{
			if (string.IsNullOrEmpty(hostAddress))
			{
				IPHostEntry host;
				try
				{
					host = Dns.GetHostEntry(Dns.GetHostName());
				}
				catch (SocketException)
				{
					host = new IPHostEntry { AddressList = new IPAddress[0] };
				}
				// The loop does not stop at the first match, so the last IPv4 address in the list
				// is kept; IPv6 addresses are skipped.
				foreach (IPAddress ip in host.AddressList) 
				{ 
					if (ip.AddressFamily == AddressFamily.InterNetwork) 
					{ 
						hostAddress = ip.ToString();
					} 
				}
				// Storing '-' keeps the field non-empty, so later calls return it without retrying
				// DNS.
				if (string.IsNullOrEmpty(hostAddress))
				{
					hostAddress = CefNoValuePlaceholder;
				}
			}
			return hostAddress;
		}

		/// <summary>
		/// Takes the executing assembly's version and falls back to a fixed string when none is
		/// set; either result is cached in the static field.
		/// </summary>
		private static string GetAgentVersion()
		{
			if (string.IsNullOrEmpty(agentVersion))
			{
				var version = Assembly.GetExecutingAssembly().GetName().Version;
				if (version == null)
				{
					Logging.LogError("Could not retrieve agent build version for security.log"); // just in case some how we get here somehow
					agentVersion = "1.0.0.0";
				}
				else
				{
					agentVersion = version.ToString();
				}
			}
			return agentVersion;
		}

		/// <summary>
		/// Returns null for null input. Otherwise it keeps at most 256 characters and turns each CR
		/// and LF into a space, so one event stays on one line. Example: a 300-character value
		/// keeps its first 256, and 'x\r\ny' becomes 'x  y'.
		/// </summary>
		private static string SanitizeForLog(string value)
		{
			if (value == null)
			{
				return null;
			}

			if (value.Length > MaximumLogCaptureSize)
			{
				value = value.Substring(0, MaximumLogCaptureSize);
			}
			
			value = value.Replace('\n', ' ');
			value = value.Replace('\r', ' ');
			
			return value;
		}
	}
}
