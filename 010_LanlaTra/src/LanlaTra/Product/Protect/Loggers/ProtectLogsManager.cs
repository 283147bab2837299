/*
 * Formats Protect security events as CEF lines and writes them to a security file logger and, for
 * attack outcomes, to syslog. Each public method first checks the level or sink it needs. It then
 * builds a short readable message from the input type, the sanitized or masked name and value, and
 * the rule id, and hands it to BuildLogBase. BuildLogBase escapes that message and wraps it in the
 * CEF header plus the src, spt, request, requestMethod and app extensions. The caller appends an
 * outcome extension and prepends a timestamp; the attack methods reuse one builder for both sinks
 * by inserting, logging and then removing the file timestamp before adding the syslog one.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Startup.Platform;

using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Loggers
{
	/// <summary>
	/// Stateless apart from its injected collaborators and the CEF prefix fixed in the constructor,
	/// so one instance can serve every request.
	/// </summary>
	public class ProtectLogsManager : IProtectLogsManager
	{
		/// <summary>
		/// Receives TRACE, DEBUG and WARN lines. It is only called after the matching Is*Enabled
		/// check, so a null logger simply disables file output.
		/// </summary>
		private readonly ISecurityFileLogger _securityFileLogger;
		/// <summary>
		/// Receives only the attack outcome lines (attempted, successful, suspicious), and only
		/// when Enabled is true.
		/// </summary>
		private readonly ISyslogLogger _syslogLogger;
		/// <summary>
		/// Consulted before a raw input value is written, so configured sensitive names appear
		/// masked instead of in full.
		/// </summary>
		private readonly IDataMaskingManager _dataMaskingManager;

		/// <summary>
		/// Supplies the application name for the app extension on each line.
		/// </summary>
		private readonly ISensorsEnvironment _sensorsEnvironment;

		/// <summary>
		/// Certain attack values can be extremely large, particularly SSRF and Cmdi attacks.
		/// These attacks can about large content that overflow logs and split log messages.
		/// This constant exists to cap the log size to prevent such overflows and splits.
		/// </summary>
		private const int MaximumLogCaptureSize = 256;

		/// <summary>
		/// This takes into account the log header length of all of the attributes we're appending
		/// and then some.
		/// </summary>
		private const int StaticLogLength = 200;

		//
		// Common to defined fields.
		//

		private const string CefNoValuePlaceholder = "-";

		/// <summary>
		/// Prefix generated specifically for the agent version.  Creating it here as an optimization.
		/// </summary>
		private readonly string CefHeader;

		/// <summary>
		/// Vertical bar character as defined in the standard.
		/// </summary>
		private const char CefBar = '|';

		//
		// Log Header names.
		// These are the 'levels' of the log header we'd like to record.
		//

		private const string CefAppName = "app";

		//
		// Header values.
		// These are the different levels of log we want to record distinctly.
		//

		/// <summary>
		/// Synonymous with a blocklist-ip-denied event.
		/// </summary>
		private const string CefDenylistId = "bli";

		/// <summary>
		/// Id markers become the key of the first extension pair, e.g. "bbi=Telrario Bot Blocker"
		/// for bot blocks.
		/// </summary>
		private const string CefBotBlockId = "bbi";

		private const string CefVirtualPatchId = "vpi";

		private const string CefLogEnhancerId = "lei";

		/// <summary>
		/// Used by all rule-related methods, giving pairs like "pri=&lt;ruleId&gt;".
		/// </summary>
		private const string CefProtectionRuleId = "pri";

		//
		// Extension Values.
		// Supplemental information for the logs, there are no strict names.
		//

		private const string CefSourceIp = "src";

		private const string CefSourcePort = "spt";

		private const string CefRequest = "request";

		private const string CefRequestMethod = "requestMethod";

		/// <summary>
		/// Unlike the other keys this one already carries its '=', so callers append only the
		/// outcome word after it.
		/// </summary>
		private const string CefOutcome = "outcome=";

		private const string Ineffective = "INEFFECTIVE";

		private const string Exploited = "EXPLOITED";

		private const string Blocked = "BLOCKED";

		private const string Suspicious = "SUSPICIOUS";

		/// <summary>
		/// Complete outcome pair used by the debug and trace paths, which have no attack result to
		/// report.
		/// </summary>
		private const string CefOutcomeSuccess = "outcome=success";

		//
		// Message bodies.
		// Most common message bodies, short forms are required most of the time.
		//

		private const string ProtRuleConfirmedAttackMsg = " had a value that successfully exploited ";

		/// <summary>
		/// The message fragments start with a space so they can follow the input name directly, or
		/// the introduction when the name is empty.
		/// </summary>
		private const string ProtRuleAttemptedAttackMsg = " had a value that matched a signature for, but did not successfully exploit, ";

		private const string ProtRuleConfirmedSignatureMsg = " had a value that matched an attack signature for ";

		private const string ProtRuleSuspiciousAttackMsgWithInput = " included a potential attack value that was detected as suspicious using ";

		/// <summary>
		/// Used on its own at the start of the message when the input type is UNKNOWN, so it
		/// carries no leading space.
		/// </summary>
		private const string ProtRuleSuspiciousAttackMsgNoInput = "Suspicious activity indicates a potential attack using ";

		private const string ProtRulePotentialSignatureMsg = " had a value worth watching for an attack signature for ";

		private const string ProtRuleSafeSignatureMsg = " had a safe value that did not match an attack signature for ";

		private const string ProtRuleDivider = " - ";

		private const string LoggerName = "Telrario";

		private const string PatternLayout = "%m%n";

		//
		// Parameter log values
		//

		private const int MaxParameters = 10;
		private const string Object = "{{O}}";
		private const string Method = "{{M}}";
		private const string ObjectClass = "{{O.class}}";
		private const string Return = "{{R}}";
		private const string ReturnClass = "{{R.class}}";
		private const string ParameterStart = "{{P";

		/// <summary>
		/// Each level check treats a missing file logger as disabled, which keeps every later
		/// _securityFileLogger.Log call behind a non-null guard.
		/// </summary>
		private bool IsDebugEnabled => _securityFileLogger?.IsDebugEnabled() ?? false;
		public bool IsTraceEnabled => _securityFileLogger?.IsTraceEnabled() ?? false;
		private bool IsWarnEnabled => _securityFileLogger?.IsWarnEnabled() ?? false;

		/// <summary>
		/// A null syslog logger counts as disabled, so the attack methods skip syslog entirely
		/// instead of failing.
		/// </summary>
		private bool IsSyslogEnabled => _syslogLogger?.Enabled ?? false;

		public ProtectLogsManager(
			ISecurityFileLogger securityFileLogger,
			ISyslogLogger syslogLogger,
			IDataMaskingManager dataMaskingManager,
			DalteNo.Utilities.IRuntimeUtil runtimeUtil,
			ISensorsEnvironment sensorsEnvironment)
		{
			// No null checks are made here; runtimeUtil and sensorsEnvironment are dereferenced
			// unconditionally, in the constructor and in BuildLogBase.
			_securityFileLogger = securityFileLogger;
			_syslogLogger = syslogLogger;
			_dataMaskingManager = dataMaskingManager;
			_sensorsEnvironment = sensorsEnvironment;
			var framework = runtimeUtil.NetCore ? "Telrario Agent .NET Core" : "Telrario Agent .NET Framework";
			// Fixed CEF prefix, e.g. "CEF:0|Telrario Security|Telrario Agent .NET Core|".
			// BuildLogBase appends the agent version right after it as the next header field.
			CefHeader = "CEF:0" + CefBar + "Telrario Security" + CefBar + framework + CefBar;
		}

		#region Public methods

		/// <inheritdoc />
		public void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo)
		{
			if (IsTraceEnabled)
			{
				// Output shape: "<intro> <name> had a safe value ... <ruleId> - <value>", where
				// the intro is a friendly type name from LogsHelper rather than GetIntroduction.
				var input = LogsHelper.GetFriendlyNameForInputType(inputType);
				// This trace path runs the value through data masking, as do the attack paths.
				// The debug signature paths write the sanitized raw value.
				var message = $"{input} {SanitizeForLog(name)}{ProtRuleSafeSignatureMsg}{ruleId}{ProtRuleDivider}{GetValueWithDataMaskingApplied(name, value, null, inputType)}"; 
				var messageBuilder = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.TRACE, message, CefProtectionRuleId, ruleId, protectInfo);
				this.PrependSecurityLogTimestamp(messageBuilder);
				messageBuilder.Append(' ');
				messageBuilder.Append(CefOutcomeSuccess);
				_securityFileLogger.Log(TeamServerLogLevel.TRACE, messageBuilder.ToString());
			}
		}

		/// <inheritdoc />
		public void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo)
		{
			if (IsDebugEnabled)
			{
				var input = LogsHelper.GetFriendlyNameForInputType(inputType);
				// Name and value are cut to 256 characters with CR and LF turned into spaces;
				// BuildLogBase then escapes backslashes and bars.
				var message = $"{input} {SanitizeForLog(name)}{ProtRuleConfirmedSignatureMsg}{ruleId}{ProtRuleDivider}{SanitizeForLog(value)}";
				var messageBuilder = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.DEBUG, message, CefProtectionRuleId, ruleId, protectInfo);
				PrependSecurityLogTimestamp(messageBuilder);
				messageBuilder.Append(' ');
				messageBuilder.Append(CefOutcomeSuccess);
				_securityFileLogger.Log(TeamServerLogLevel.DEBUG, messageBuilder.ToString());
			}
		}

		/// <inheritdoc />
		public void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value, ProtectInfo protectInfo)
		{
			if (IsDebugEnabled)
			{
				var input = LogsHelper.GetFriendlyNameForInputType(inputType);
				var message = $"{input} {SanitizeForLog(name)}{ProtRulePotentialSignatureMsg}{ruleId}{ProtRuleDivider}{SanitizeForLog(value)}";
				var messageBuilder = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.DEBUG, message, CefProtectionRuleId, ruleId, protectInfo);
				PrependSecurityLogTimestamp(messageBuilder);
				messageBuilder.Append(' ');
				messageBuilder.Append(CefOutcomeSuccess);
				_securityFileLogger.Log(TeamServerLogLevel.DEBUG, messageBuilder.ToString());
			}
		}

		/// <inheritdoc />
		public void LogAttemptedAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo)
		{
			// The message is built once when either sink is on, then reused, so a log call that
			// only has syslog enabled still pays for formatting.
			if (IsWarnEnabled || IsSyslogEnabled )
			{
				// The capacity is only a starting size; the message grows past 256 when the name,
				// rule id and value together exceed it.
				var message = new StringBuilder(MaximumLogCaptureSize);

				if (input != null)
				{
					message.Append(GetIntroduction(input.Type));

					// An empty or null name leaves the introduction followed directly by the
					// fragment, which begins with its own space.
					if (!string.IsNullOrEmpty(input.Name))
					{
						message.Append(' ');
						message.Append(SanitizeForLog(input.Name));
					}

					message.Append(ProtRuleAttemptedAttackMsg);
					message.Append(ruleId);
					message.Append(ProtRuleDivider);
					// The whole DTM is passed so the masking manager can decide from more than the
					// name; a masked value is returned without truncation.
					message.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
				}
				else
				{
					// A null input still yields a line naming the rule, so the event is not lost
					// when no input was captured.
					message.Append("An unsuccessful attack was detected against ");
					message.Append(ruleId);
				}

				var messageBuilder = BuildLogBase(
					LogType.SECURITY,
					TeamServerLogLevel.WARN,
					message.ToString(),
					CefProtectionRuleId,
					ruleId,
					protectInfo);

				//	append outcome
				messageBuilder.Append(' ');
				messageBuilder.Append(CefOutcome);
				messageBuilder.Append(Ineffective);

				//	append input.
				if (IsWarnEnabled)
				{
					// Keeping the timestamp length lets the same builder be reused: after logging,
					// exactly those characters are removed so syslog does not get two timestamps.
					var length = this.PrependSecurityLogTimestamp(messageBuilder);
					_securityFileLogger.Log(TeamServerLogLevel.WARN, messageBuilder.ToString());
					// Example: a 24-character date-time, a 5-character offset such as +0530 and a
					// space give 30 characters removed from index 0.
					messageBuilder.Remove(0, length);
				}

				if (IsSyslogEnabled)
				{
					// Syslog gets the shorter "MMM dd HH:mm:ss " form, 16 characters, with no
					// year, milliseconds or offset.
					this.PrependSyslogTimestamp(messageBuilder);
					_syslogLogger.LogProbedMessage(messageBuilder.ToString());
				}
			}
		}

		/// <inheritdoc />
		public void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult, ProtectInfo protectInfo)
		{
			if (IsWarnEnabled || IsSyslogEnabled)
			{
				var message = new StringBuilder(MaximumLogCaptureSize);

				if (input != null)
				{
					message.Append(GetIntroduction(input.Type));

					if (!string.IsNullOrEmpty(input.Name))
					{
						message.Append(' ');
						message.Append(SanitizeForLog(input.Name));
					}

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

				var builder = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.WARN, message.ToString(),
					CefProtectionRuleId, ruleId, protectInfo);

				//	append outcome
				builder.Append(' ');
				builder.Append(CefOutcome);
				// Only Exploited is written as EXPLOITED; Blocked, BlockedOnEntry and any other
				// value appear as BLOCKED in the outcome.
				builder.Append((attackResult == RuleAttackResult.Exploited) ? Exploited : Blocked);

				if (IsWarnEnabled)
				{
					int infoIndex = this.PrependSecurityLogTimestamp(builder);
					_securityFileLogger.Log(TeamServerLogLevel.WARN, builder.ToString());
					builder.Remove(0, infoIndex);
				}

				if (IsSyslogEnabled)
				{
					this.PrependSyslogTimestamp(builder);

					// The syslog channel depends on the result; a value outside these three cases
					// sends nothing to syslog, though the file line above was still written.
					switch (attackResult)
					{
						case RuleAttackResult.Blocked:
							_syslogLogger.LogBlockedMessage(builder.ToString());
							break;
						case RuleAttackResult.BlockedOnEntry:
							_syslogLogger.LogBlockedPerimeterMessage(builder.ToString());
							break;
						case RuleAttackResult.Exploited:
							_syslogLogger.LogExploitedMessage(builder.ToString());
							break;
					}
				}
			}
		}

		/// <inheritdoc />
		public void LogSuspiciousAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo)
		{
			if (IsWarnEnabled || IsSyslogEnabled)
			{
				var message = new StringBuilder(MaximumLogCaptureSize);

				if (input != null)
				{
					// For UNKNOWN input the introduction and name are left out and the message
					// opens with the no-input fragment, e.g. "Suspicious activity indicates a
					// potential attack using <ruleId> - <value>".
					if (input.Type != UserInputType.UNKNOWN)
					{
						message.Append(GetIntroduction(input.Type));

						if (!string.IsNullOrEmpty(input.Name))
						{
							message.Append(' ');
							message.Append(SanitizeForLog(input.Name));
						}

						message.Append(ProtRuleSuspiciousAttackMsgWithInput);
					}
					else
					{
						message.Append(ProtRuleSuspiciousAttackMsgNoInput);
					}

					message.Append(ruleId);
					message.Append(ProtRuleDivider);
					// The name is still passed to masking even when it was not printed, so an
					// UNKNOWN input with a masked name stays masked.
					message.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
				}
				else
				{
					message.Append("A potential suspicious attack was detected against ");
					message.Append(ruleId);
				}

				var builder = BuildLogBase(
					LogType.SECURITY,
					TeamServerLogLevel.WARN,
					message.ToString(),
					CefProtectionRuleId,
					ruleId,
					protectInfo);

				builder.Append(' ');

				// append outcome
				builder.Append(CefOutcome);
				// Suspicious events always report SUSPICIOUS, whatever the rule decided.
				builder.Append(Suspicious);

				// append input
				if (IsWarnEnabled)
				{
					int infoIndex = this.PrependSecurityLogTimestamp(builder);
					_securityFileLogger.Log(TeamServerLogLevel.WARN, builder.ToString());
					builder.Remove(0, infoIndex);
				}

				if (IsSyslogEnabled)
				{
					this.PrependSyslogTimestamp(builder);
					_syslogLogger.LogSuspiciousMessage(builder.ToString());
				}
			}
		}

		/// <inheritdoc />
		public void LogIPDenylistMatch(string denylistId, string message, ProtectInfo protectInfo)
		{
			if (IsDebugEnabled)
			{
				// The caller's message is used as given: it is escaped in BuildLogBase but neither
				// truncated nor masked here.
				var denylistMessage = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.DEBUG, message, CefDenylistId, denylistId, protectInfo);

				this.PrependSecurityLogTimestamp(denylistMessage);
				denylistMessage.Append(' ');

				denylistMessage.Append(CefOutcomeSuccess);

				_securityFileLogger.Log(TeamServerLogLevel.DEBUG, denylistMessage.ToString());
			}
		}

		/// <inheritdoc />
		public void LogBotBlock(string message, ProtectInfo protectInfo)
		{
			if (IsDebugEnabled)
			{
				// Bot blocks have no caller-supplied id, so a fixed label fills the bbi pair.
				var botBlockMessage = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.DEBUG, message, CefBotBlockId, "Telrario Bot Blocker", protectInfo);

				this.PrependSecurityLogTimestamp(botBlockMessage);
				botBlockMessage.Append(' ');

				botBlockMessage.Append(CefOutcomeSuccess);

				_securityFileLogger.Log(TeamServerLogLevel.DEBUG, botBlockMessage.ToString());
			}
		}

		/// <inheritdoc />
		public void LogVirtualPatch(string virtualPatchId, string message, ProtectInfo protectInfo)
		{
			if (IsDebugEnabled)
			{
				// Same DEBUG-only, file-only pattern as the denylist and bot-block methods,
				// differing only in the id marker.
				var virtualPatchMessage = BuildLogBase(LogType.SECURITY, TeamServerLogLevel.DEBUG, message, CefVirtualPatchId, virtualPatchId, protectInfo);

				this.PrependSecurityLogTimestamp(virtualPatchMessage);
				virtualPatchMessage.Append(' ');

				virtualPatchMessage.Append(CefOutcomeSuccess);

				_securityFileLogger.Log(TeamServerLogLevel.DEBUG, virtualPatchMessage.ToString());
			}
		}

		#endregion

		#region Private and protected methods

		/// <summary>
		/// Paired name and value input types share one phrase, e.g. COOKIE_NAME and COOKIE_VALUE
		/// both give "The cookie"; any type without a case falls back to "The input".
		/// </summary>
		private static string GetIntroduction(UserInputType type)
		{
			switch (type)
			{
				case UserInputType.BODY:
					return "The body segment";
				case UserInputType.COOKIE_NAME:
				case UserInputType.COOKIE_VALUE:
					return "The cookie";
				case UserInputType.HEADER:
					return "The header";
				case UserInputType.PARAMETER_NAME:
				case UserInputType.PARAMETER_VALUE:
					return "The parameter";
				case UserInputType.QUERYSTRING:
					return "The querystring";
				case UserInputType.URI:
					return "The URI";
				case UserInputType.SOCKET:
					return "The socket";
				case UserInputType.JSON_VALUE:
					return "The JSON value";
				case UserInputType.JSON_ARRAYED_VALUE:
					return "The JSON array value";
				case UserInputType.MULTIPART_CONTENT_TYPE:
					return "The content-type of the multipart";
				case UserInputType.MULTIPART_VALUE:
					return "The value of the multipart";
				case UserInputType.DWR_VALUE:
					return "The DWR parameter";
				case UserInputType.MULTIPART_FIELD_NAME:
					return "The multipart field name";
				case UserInputType.MULTIPART_NAME:
					return "The multipart name";
				case UserInputType.XML_VALUE:
					return "The XML value";
				case UserInputType.UNKNOWN:
					return "The untrusted input";
				case UserInputType.METHOD:
					return "The Method";
				case UserInputType.REQUEST:
					return "The http request";
				default:
					return "The input";
			}
		}

		/// <summary>
		/// Prepends current datetime with milliseconds at the beginning of the message for security file logger usage.
		/// This is because current security logger implemented using Custom File Logger and because it does not have a way of printing date, we manually add the logger
		/// </summary>
		/// <returns>length of the timestamp</returns>
		private int PrependSecurityLogTimestamp(StringBuilder messageBuilder)
		{
			// Get current timestamp with milliseconds
			var currentTime = DateTimeOffset.Now;
			// Invariant culture keeps English month abbreviations. The offset loses its colon,
			// e.g. "+05:30" becomes "+0530", and a trailing space separates the timestamp from the
			// host address.
			var formattedCurrentDate = currentTime.ToString("MMM dd yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture) + currentTime.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty) + " ";

			// Insert formatted current date at the beginning of the message builder object
			messageBuilder.Insert(0, formattedCurrentDate);
			// Callers use this length to strip the timestamp again with Remove(0, length).
			return formattedCurrentDate.Length;
		}

		/// <summary>
		/// Prepends current datetime at the beginning of the message for Syslog usage
		/// </summary>
		/// <returns> length of the timestamp </returns>
		private int PrependSyslogTimestamp(StringBuilder messageBuilder)
		{
			// Get current timestamp
			// https://man7.org/linux/man-pages/man3/syslog.3.html - #timestamp
			var formattedCurrentDate = DateTimeOffset.Now.ToString("MMM dd HH:mm:ss") + " ";

			// Insert formatted current date at the beginning of the message builder object
			messageBuilder.Insert(0, formattedCurrentDate);
			// Returned for symmetry with the file timestamp; the callers shown do not strip the
			// syslog timestamp afterwards.
			return formattedCurrentDate.Length;
		}

		/// <summary>
		/// Line shape: "&lt;host&gt; CEF:0|Telrario
		/// Security|&lt;product&gt;|&lt;version&gt;|&lt;type&gt;|&lt;message&gt;|&lt;level&gt;|&lt;marker&gt;=&lt;id&gt;
		/// src=.. spt=.. request=.. requestMethod=.. app=..". The enum values are written by name,
		/// e.g. SECURITY and WARN.
		/// </summary>
		private StringBuilder BuildLogBase(LogType type, TeamServerLogLevel level, string message,
			string idMarker, string id, ProtectInfo protectInfo)
		{
			// A null message becomes empty instead of failing, keeping the header fields in
			// position.
			if (message != null)
			{
				// sanitizing
				if (!string.IsNullOrEmpty(message))
				{
					// Backslashes are doubled first so the backslashes added by the later
					// replacements are not doubled again.
					message = message.Replace("\\", "\\\\"); // backslash   \ -> \\
					message = message.Replace("|", "\\|"); // vertical bar  | -> \|
					// CRLF is replaced before LF so each Windows line break becomes a single \n
					// instead of leaving a stray carriage return.
					message = message.Replace("\r\n", "\\n"); // linebreak   <CR> -> \n
					message = message.Replace("\n", "\\n"); // linebreak   <CR> -> \n
				}
			}
			else
			{
				message = string.Empty;
			}
		
			// With no AppInfo the app field stays empty; the "-" placeholder is used only when
			// AppInfo exists but has no name.
			var appName = string.Empty;

			if (_sensorsEnvironment.AppInfo is {} appInfo)
			{
				appName = appInfo.AppName ?? CefNoValuePlaceholder;
			}

			// protectInfo itself must not be null, because it is dereferenced directly. Spaces in
			// the URI become "<space>" so the value cannot be read as a new key=value pair.
			var logDst = protectInfo.RequestData?.Uri?.Replace(" ", "<space>") ?? CefNoValuePlaceholder;
			// The src key is filled from the protect context's LogSource, not from the request.
			var logDt = protectInfo.ProtectContext?.LogSource ?? CefNoValuePlaceholder;
			// If RequestData is null the conditional access yields null and "-" is used; otherwise
			// the port number is formatted as text.
			var logSrc = protectInfo.RequestData?.Port.ToString() ?? CefNoValuePlaceholder;
			var logMethod = protectInfo.RequestData?.Method ?? CefNoValuePlaceholder;

			// Capacity estimate: 200 for fixed header text plus the escaped message and URI; the
			// builder still grows if the other fields are longer.
			var builder = new StringBuilder(StaticLogLength + message.Length + logDst.Length);
			builder.Append(LogsHelper.GetHostAddress() ?? CefNoValuePlaceholder);
			builder.Append(' ');
			builder.Append(CefHeader);
			builder.Append(LogsHelper.GetAgentVersion() ?? CefNoValuePlaceholder);
			builder.Append(CefBar);
			builder.Append(type);
			builder.Append(CefBar);
			builder.Append(message);
			builder.Append(CefBar);
			builder.Append(level);
			builder.Append(CefBar);
			builder.Append(idMarker);
			builder.Append('=');
			builder.Append(id);
			builder.Append(' ');
			builder.Append(CefSourceIp);
			builder.Append('=');
			builder.Append(logDt);
			builder.Append(' ');
			builder.Append(CefSourcePort);
			builder.Append('=');
			builder.Append(logSrc);
			builder.Append(' ');
			builder.Append(CefRequest);
			builder.Append('=');
			builder.Append(logDst);
			builder.Append(' ');
			builder.Append(CefRequestMethod);
			builder.Append('=');
			builder.Append(logMethod);
			builder.Append(' ');
			builder.Append(CefAppName);
			builder.Append('=');
			builder.Append(appName);
			return builder;
		}

		/// <summary>
		/// Try to find masked value for the given name. If not specified it will return the value as it came from the request (i.e. unmasked value). Additionally, it will perform message sanitation.
		/// </summary>
		private string GetValueWithDataMaskingApplied(string name, string value, UserInputDTM userInput, UserInputType valueType)
		{
			// A masked value is returned as the masking manager produced it; only unmasked values
			// go through truncation and line-break replacement.
			if (_dataMaskingManager.TryGetMaskedValue(name, userInput, valueType, out var maskedValue))
			{
				return maskedValue;
			}

			return SanitizeForLog(value);
		}

		/// <summary>
		/// Returns null for null, which the callers append as nothing. Longer values are cut first,
		/// so a 300-character value keeps its first 256 characters, and CR and LF then become
		/// spaces without changing that length.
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

		private string GetCurrentDateString()
		{
			var now = DateTimeOffset.Now;
			var time = now.ToString("MMM dd yyyy HH:mm:ss.fff");
			var offset = now.ToString("zzz")?.Replace(":", string.Empty); // always 5 chars
			return $"{time}{offset}";
		}

		#endregion
	}
}
