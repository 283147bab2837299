/*
 * Builds security event lines in a pipe-delimited CEF-style layout for protection rule hits, IP
 * blacklist matches, bot blocks and virtual patches, and writes them to the security file logger,
 * the syslog logger, or both. Each public method first checks the relevant log level and returns
 * without building anything when that level is off. It then assembles a human-readable message
 * from sanitized or masked user input and passes it to BuildLogBase, which escapes it and adds
 * request and application fields. Finally it appends an outcome token and prepends a timestamp
 * that suits the destination. The attack methods reuse one builder for both destinations by
 * removing the file timestamp before adding the syslog one.
 */
using System;
using System.Linq;
using System.Text;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Api;
using LanlaTra.DataMask;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// Holds no per-event state: every call builds its own StringBuilder, so the only shared data
    /// are the injected services and the header computed once in the constructor.
    /// </summary>
    public class ProtectLogsManager : IProtectLogsManager
    {
        /// <summary>
        /// Read only in BuildLogBase to fill the source, port, request and method fields from the
        /// request being handled; Current may be null, and then those fields stay as the
        /// placeholder.
        /// </summary>
        private readonly IRequestContext _requestContext;
        /// <summary>
        /// May be null; every level check goes through the null-conditional properties below, so a
        /// missing file logger reads as all levels disabled.
        /// </summary>
        private readonly ISecurityFileLogger _securityFileLogger;
        private readonly ISyslogLogger _syslogLogger;
        private readonly IDataMaskingManager _dataMaskingManager;

        // Perform this here instead of reading every time we create a log
        private readonly string CefHeader;

        /// <summary>
        /// These level checks read the file logger's configured level, so TRACE, DEBUG and WARN
        /// gating follows that logger and not syslog.
        /// </summary>
        private bool IsDebugEnabled => _securityFileLogger?.IsDebugEnabled() ?? false;
        private bool IsTraceEnabled => _securityFileLogger?.IsTraceEnabled() ?? false;
        private bool IsWarnEnabled => _securityFileLogger?.IsWarnEnabled() ?? false;

        /// <summary>
        /// Syslog is gated only by its own Enabled flag, which lets the attack methods write to
        /// syslog even when file WARN logging is off.
        /// </summary>
        private bool IsSyslogEnabled => _syslogLogger?.Enabled ?? false;

        /// <summary>
        /// Caps sanitized names and values: a 300-character value keeps only its first 256
        /// characters. Also used as the starting capacity of message builders.
        /// </summary>
        private const int MaximumLogCaptureSize = 256;

        /// <summary>
        /// Extra builder capacity reserved for the fixed header and extension text, added to the
        /// message and URI lengths in BuildLogBase.
        /// </summary>
        private const int StaticLogLength = 200;

        /// <summary>
        /// Written in place of any request or application field that has no value, so the key=value
        /// layout keeps a value in every slot.
        /// </summary>
        private const string CefNoValuePlaceholder = "-";

        private const char CefBar = '|';
        private const string CefAppName = "app";

        private const string CefBlacklistId = "bli";
        private const string CefBotBlockId = "bbi";
        private const string CefVirtualPatchId = "vpi";
        private const string CefLogEnhancerId = "lei";
        private const string CefProtectionRuleId = "pri";

        private const string CefSourceIp = "src";
        private const string CefSourcePort = "spt";

        private const string CefRequest = "request";
        private const string CefRequestMethod = "requestMethod";

        /// <summary>
        /// Carries its own '=' so callers append only the outcome word after it, e.g. "outcome=" +
        /// "BLOCKED".
        /// </summary>
        private const string CefOutcome = "outcome=";
        private const string Ineffective = "INEFFECTIVE";
        private const string Exploited = "EXPLOITED";
        private const string Blocked = "BLOCKED";
        private const string Suspicious = "SUSPICIOUS";

        /// <summary>
        /// Complete outcome token appended by the TRACE and DEBUG methods, which do not vary the
        /// outcome.
        /// </summary>
        private const string CefOutcomeSuccess = "outcome=success";

        private const string ProtRuleConfirmedAttackMsg = " had a value that successfully exploited ";
        private const string ProtRuleAttemptedAttackMsg = " had a value that matched a signature for, but did not successfully exploit, ";
        private const string ProtRuleConfirmedSignatureMsg = " had a value that matched an attack signature for ";
        private const string ProtRuleSuspiciousAttackMsgWithInput = " included a potential attack value that was detected as suspicious using ";
        /// <summary>
        /// Starts the sentence itself, unlike the other fragments that follow an introduction and
        /// input name; used only when the input type is SUSPICIOUS.
        /// </summary>
        private const string ProtRuleSuspiciousAttackMsgNoInput = "Suspicious activity indicates a potential attack using ";
        private const string ProtRulePotentialSignatureMsg = " had a value worth watching for an attack signature for ";
        private const string ProtRuleSafeSignatureMsg = " had a safe value that did not match an attack signature for ";
        private const string ProtRuleDivider = " - ";

        private const string LoggerName = "Telrario";
        private const string PatternLayout = "%m%n";
        private const int MaxParameters = 10;
        private const string Object = "{{O}}";
        private const string Method = "{{M}}";
        private const string ObjectClass = "{{O.class}}";
        private const string Return = "{{R}}";
        private const string ReturnClass = "{{R.class}}";
        private const string ParameterStart = "{{P";

        /// <summary>
        /// runtimeUtil is used only here to pick the runtime label, so the header cannot change
        /// after construction.
        /// </summary>
        public ProtectLogsManager(IRequestContext requestContext, ISecurityFileLogger securityFileLogger, ISyslogLogger syslogLogger, IDataMaskingManager dataMaskingManager, IRuntimeUtil runtimeUtil)
        {
            _requestContext = requestContext;
            _securityFileLogger = securityFileLogger;
            _syslogLogger = syslogLogger;
            _dataMaskingManager = dataMaskingManager;

            //Set product
            string product = runtimeUtil.NetCore ? "Telrario Agent .NET Core" : "Telrario Agent .NET Framework";
            // The trailing bar lets BuildLogBase append the agent version straight after it as the
            // next header field.
            CefHeader = $"CEF:0|Telrario Security|{product}|";
        }

        /// <summary>
        /// Logs at TRACE a rule check where the input did not match a signature; nothing is built
        /// unless TRACE is enabled on the file logger.
        /// </summary>
        public void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            // Only log at TRACE because it is assumed this will happen a lot in a well-tested application
            if (IsTraceEnabled)
            {
                //Sanitize user supplied data
                string inputTypeName = LogsHelper.GetFriendlyNameForInputType(inputType);
                // The value goes through data masking with no UserInputDTM, so only the name and
                // input type can decide whether it is masked.
                string message = $"{inputTypeName} {SanitizeForLog(name)}{ProtRuleSafeSignatureMsg}{ruleId}{ProtRuleDivider}{GetValueWithDataMaskingApplied(name, value, null, inputType)}";
                // The header and extension fields are built first; the timestamp is then inserted
                // at index 0, and the outcome is appended at the end.
                var logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.TRACE, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);

                //Prepend date
                PrependSecurityLogTimestamp(logBuilder);
                // The outcome follows the app field, separated by a space like the other extension
                // pairs.
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);
                _securityFileLogger.Log(LogLevel.TRACE, logBuilder.ToString());
            }
        }

        /// <summary>
        /// Logs a signature match at DEBUG; the value here is truncated and stripped of line breaks
        /// but is not passed through data masking.
        /// </summary>
        public void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            if (IsDebugEnabled)
            {
                //Sanitize user supplied data
                string inputTypeName = LogsHelper.GetFriendlyNameForInputType(inputType);
                // The name and value are sanitized separately, so each can contribute up to 256
                // characters to the message.
                string message = $"{inputTypeName} {SanitizeForLog(name)}{ProtRuleConfirmedSignatureMsg}{ruleId}{ProtRuleDivider}{SanitizeForLog(value)}";
                var logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.DEBUG, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);

                // Prepend date
                PrependSecurityLogTimestamp(logBuilder);
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);
                _securityFileLogger.Log(LogLevel.DEBUG, logBuilder.ToString());
            }
        }

        /// <summary>
        /// Same layout as the confirmed match but with the "worth watching" wording; again the
        /// value is sanitized but not masked.
        /// </summary>
        public void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            if (IsDebugEnabled)
            {
                //Sanitize user supplied data
                string inputTypeName = LogsHelper.GetFriendlyNameForInputType(inputType);
                string message = $"{inputTypeName} {SanitizeForLog(name)}{ProtRulePotentialSignatureMsg}{ruleId}{ProtRuleDivider}{SanitizeForLog(value)}";
                var logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.DEBUG, message, CefProtectionRuleId, ruleId, _securityFileLogger.Application);

                // Prepend date
                PrependSecurityLogTimestamp(logBuilder);
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);
                _securityFileLogger.Log(LogLevel.DEBUG, logBuilder.ToString());
            }
        }
        
        /// <summary>
        /// Logs a probe that matched a rule without succeeding, with outcome INEFFECTIVE, to the
        /// file at WARN and to syslog as a probed message.
        /// </summary>
        public void LogAttemptedAttack(string ruleId, UserInputDTM input)
        {
            if (IsWarnEnabled || IsSyslogEnabled)
            {
                // Sized to the capture cap; longer messages simply grow the builder.
                StringBuilder messageBuilder = new StringBuilder(MaximumLogCaptureSize);

                // Without input details the message names only the rule, e.g. "An unsuccessful
                // attack was detected against " plus the rule id.
                if (input != null)
                {
                    //Sanitize user supplied data
                    messageBuilder.Append(GetIntroduction(input.Type));

                    //Name is not required, but include if necessary
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        messageBuilder.Append(' ');
                        messageBuilder.Append(SanitizeForLog(input.Name));
                    }

                    messageBuilder.Append(ProtRuleAttemptedAttackMsg);
                    messageBuilder.Append(ruleId);
                    messageBuilder.Append(ProtRuleDivider);
                    // The full DTM is passed here so masking can use more than the name when
                    // deciding.
                    messageBuilder.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    messageBuilder.Append("An unsuccessful attack was detected against ");
                    messageBuilder.Append(ruleId);
                }

                // Uses ?. because this path can run with syslog enabled and the file logger null;
                // BuildLogBase then writes an empty app name.
                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.WARN, messageBuilder.ToString(), CefProtectionRuleId, ruleId, _securityFileLogger?.Application);

                logBuilder.Append(' ');
                logBuilder.Append(CefOutcome);
                logBuilder.Append(Ineffective);

                // Differentiate File Logging from Syslog Logging
                if (IsWarnEnabled)
                {
                    // The returned length is exactly what was inserted, so removing that many
                    // characters from index 0 restores the builder to its state before the
                    // timestamp.
                    int timestampLength = PrependSecurityLogTimestamp(logBuilder);
                    _securityFileLogger.Log(LogLevel.WARN, logBuilder.ToString());

                    // Remove the Timestamp we've prepended to prepare the message for re-use for syslog
                    logBuilder.Remove(0, timestampLength);
                }

                // Syslog receives the shorter syslog timestamp instead of the file timestamp,
                // which was removed just above.
                if (IsSyslogEnabled)
                {
                    PrependSyslogTimestamp(logBuilder);

                    _syslogLogger.LogProbedMessage(logBuilder.ToString());
                }
            }
        }

        /// <summary>
        /// Logs an attack that succeeded or was stopped, using the attack result both for the
        /// outcome word and for choosing which syslog method receives the line.
        /// </summary>
        public void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult)
        {
            if (IsWarnEnabled || IsSyslogEnabled)
            {
                StringBuilder messageBuilder = new StringBuilder(MaximumLogCaptureSize);

                if (input != null)
                {
                    //Sanitize user supplied data
                    messageBuilder.Append(GetIntroduction(input.Type));

                    //Name is not required, but include if necessary
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        messageBuilder.Append(' ');
                        messageBuilder.Append(SanitizeForLog(input.Name));
                    }

                    messageBuilder.Append(ProtRuleConfirmedAttackMsg);
                    messageBuilder.Append(ruleId);
                    messageBuilder.Append(ProtRuleDivider);
                    messageBuilder.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    messageBuilder.Append("An effective attack was detected against ");
                    messageBuilder.Append(ruleId);
                }

                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.WARN, messageBuilder.ToString(), CefProtectionRuleId, ruleId, _securityFileLogger?.Application);

                logBuilder.Append(' ');
                logBuilder.Append(CefOutcome);
                // Only EXPLOITED yields "EXPLOITED"; BLOCKED, BLOCKED_AT_PERIMETER and every other
                // result are written as "BLOCKED".
                logBuilder.Append(attackResult == RuleAttackResult.EXPLOITED ? Exploited : Blocked);

                // Differentiate File Logging from Syslog Logging
                if (IsWarnEnabled)
                {
                    int timestampLength = PrependSecurityLogTimestamp(logBuilder);
                    _securityFileLogger.Log(LogLevel.WARN, logBuilder.ToString());

                    // Remove the Timestamp we've prepended to prepare the message for re-use for syslog
                    logBuilder.Remove(0, timestampLength);
                }

                // Routing covers three results: BLOCKED, BLOCKED_AT_PERIMETER and EXPLOITED each
                // go to their own method, and any other result sends nothing to syslog.
                if (IsSyslogEnabled)
                {
                    PrependSyslogTimestamp(logBuilder);

                    // We need to filter out these events by type of event, since we may not want to record blocks in syslog
                    if (attackResult == RuleAttackResult.BLOCKED)
                    {
                        _syslogLogger.LogBlockedMessage(logBuilder.ToString());
                    }
                    else if (attackResult == RuleAttackResult.BLOCKED_AT_PERIMETER)
                    {
                        _syslogLogger.LogBlockedPerimeterMessage(logBuilder.ToString());
                    }
                    else if (attackResult == RuleAttackResult.EXPLOITED)
                    {
                        _syslogLogger.LogExploitedMessage(logBuilder.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Logs suspicious activity with outcome SUSPICIOUS, to the file at WARN and to syslog
        /// through LogSuspiciousMessage.
        /// </summary>
        public void LogSuspiciousAttack(string ruleId, UserInputDTM input)
        {
            if (IsWarnEnabled || IsSyslogEnabled)
            {
                StringBuilder messageBuilder = new StringBuilder(MaximumLogCaptureSize);

                if (input != null)
                {
                    // SUSPICIOUS inputs get the stand-alone sentence and skip the introduction and
                    // name; every other type uses the "included a potential attack value" wording.
                    if (input.Type == UserInputType.SUSPICIOUS)
                    {
                        messageBuilder.Append(ProtRuleSuspiciousAttackMsgNoInput);
                    }
                    else
                    {
                        //Sanitize user supplied data
                        messageBuilder.Append(GetIntroduction(input.Type));

                        //Name is not required, but include if necessary
                        if (!string.IsNullOrEmpty(input.Name))
                        {
                            messageBuilder.Append(' ');
                            messageBuilder.Append(SanitizeForLog(input.Name));
                        }

                        messageBuilder.Append(ProtRuleSuspiciousAttackMsgWithInput);
                    }

                    // The rule id, divider and value are appended for both branches, so even a
                    // SUSPICIOUS input ends with its masked or sanitized value.
                    messageBuilder.Append(ruleId);
                    messageBuilder.Append(ProtRuleDivider);
                    messageBuilder.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    messageBuilder.Append("A potential suspicious attack was detected against ");
                    messageBuilder.Append(ruleId);
                }

                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.WARN, messageBuilder.ToString(), CefProtectionRuleId, ruleId, _securityFileLogger?.Application);

                logBuilder.Append(' ');
                logBuilder.Append(CefOutcome);
                logBuilder.Append(Suspicious);

                // Differentiate File Logging from Syslog Logging
                if (IsWarnEnabled)
                {
                    int timestampLength = PrependSecurityLogTimestamp(logBuilder);
                    _securityFileLogger.Log(LogLevel.WARN, logBuilder.ToString());

                    // Remove the Timestamp we've prepended to prepare the message for re-use for syslog
                    logBuilder.Remove(0, timestampLength);
                }

                if (IsSyslogEnabled)
                {
                    PrependSyslogTimestamp(logBuilder);
                    _syslogLogger.LogSuspiciousMessage(logBuilder.ToString());
                }
            }
        }

        /// <summary>
        /// The caller's message is not truncated here; its only sanitizing is the bar, backslash
        /// and newline escaping in BuildLogBase.
        /// </summary>
        public void LogIPBlacklistMatch(string blacklistId, string message)
        {
            if (IsDebugEnabled)
            {
                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.DEBUG, message, CefBlacklistId, blacklistId, _securityFileLogger.Application);

                PrependSecurityLogTimestamp(logBuilder);
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);

                _securityFileLogger.Log(LogLevel.DEBUG, logBuilder.ToString());
            }
        }

        /// <summary>
        /// The id field is a fixed label instead of a caller-supplied id, so every bot block line
        /// carries the same bbi value.
        /// </summary>
        public void LogBotBlock(string message)
        {
            if (IsDebugEnabled)
            {
                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.DEBUG, message, CefBotBlockId, "Telrario Bot Blocker", _securityFileLogger.Application);

                PrependSecurityLogTimestamp(logBuilder);
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);

                _securityFileLogger.Log(LogLevel.DEBUG, logBuilder.ToString());
            }
        }

        /// <summary>
        /// Same DEBUG layout as the blacklist log, with the virtual patch id in the vpi field.
        /// </summary>
        public void LogVirtualPatch(string virtualPatchId, string message)
        {
            if (IsDebugEnabled)
            {
                StringBuilder logBuilder = BuildLogBase(LogType.PROTECT, LogLevel.DEBUG, message, CefVirtualPatchId, virtualPatchId, _securityFileLogger.Application);

                PrependSecurityLogTimestamp(logBuilder);
                logBuilder.Append(' ');
                logBuilder.Append(CefOutcomeSuccess);

                _securityFileLogger.Log(LogLevel.DEBUG, logBuilder.ToString());
            }
        }

        /// <summary>
        /// Maps an input type to the opening words of a message; COOKIE and STDIN_COOKIE share a
        /// phrase, as do PARAMETER and GRAPHQL, and any unlisted type falls back to "The input".
        /// </summary>
        private static string GetIntroduction(UserInputType type)
        {
            switch (type)
            {
                case UserInputType.BODY:
                    return "The body segment";
                case UserInputType.COOKIE:
                    return "The cookie";
                case UserInputType.STDIN_COOKIE:
                    return "The cookie";
                case UserInputType.HEADER:
                    return "The header";
                case UserInputType.PARAMETER:
                    return "The parameter";
                case UserInputType.GRAPHQL:
                    return "The parameter";
                case UserInputType.QUERYSTRING:
                    return "The querystring";
                case UserInputType.URI:
                    return "The URI";
                case UserInputType.SOCKET:
                    return "The socket";
                case UserInputType.JSON:
                    return "The JSON value";
                case UserInputType.JSON_ARRAY:
                    return "The JSON array value";
                case UserInputType.MULTIPART_HEADER:
                    return "The content-type of the multipart";
                case UserInputType.MULTIPART_VALUE:
                    return "The value of the multipart";
                case UserInputType.DWR:
                    return "The DWR parameter";
                case UserInputType.MULTIPART_NAME:
                    return "The multipart field name";
                case UserInputType.MULTIPART_NAME_V2:
                    return "The multipart name";
                case UserInputType.XML_VALUE:
                    return "The XML value";
                case UserInputType.SUSPICIOUS:
                    return "The untrusted input";
                case UserInputType.METHOD:
                    return "The Method";
                case UserInputType.HTTP_REQUEST:
                    return "The http request";
                default:
                    return "The input";
            }
        }

        /// <summary>
        /// Gets a timestamp string
        /// </summary>
        private string GetCurrentDateString()
        {
            // Local time with its offset, so lines from hosts in different zones can still be
            // ordered.
            var now = DateTimeOffset.Now;

            // "zzz" yields an offset like "-08:00"; removing the colon gives "-0800", which is
            // appended straight after the milliseconds with no space.
            return now.ToString("MMM dd yyyy HH:mm:ss.fff") + now.ToString("zzz")?.Replace(":", string.Empty);
        }

        /// <summary>
        /// Prepends a new timestamp, in the default log format; e.g. 'Dec 28 2018 13:12:51.000-0800'
        /// </summary>
        /// <param name="messageBuilder">Current @Telrario Format log message builder</param>
        /// <returns>Length of the string prepended</returns>
        private int PrependSecurityLogTimestamp(StringBuilder messageBuilder)
        {
            // The trailing space separates the timestamp from the host address and is counted in
            // the returned length.
            string timestamp = GetCurrentDateString() + " ";
            messageBuilder.Insert(0, timestamp);

            return timestamp.Length;
        }

        /// <summary>
        /// Prepends a new timestamp, in the proper syslog format; e.g. 'Dec 28 13:12:51'
        /// </summary>
        /// <param name="messageBuilder">Current @Telrario Format log message builder</param>
        /// <returns>Length of the string prepended</returns>
        private int PrependSyslogTimestamp(StringBuilder messageBuilder)
        {
            // Also local time, but without year, milliseconds or offset.
            var now = DateTimeOffset.Now;

            string timestamp = now.ToString("MMM dd HH:mm:ss") + " ";
            messageBuilder.Insert(0, timestamp);

            return timestamp.Length;
        }
        
        /// <summary>
        /// Builds everything after the timestamp: host address, the CEF header, agent version,
        /// event type, escaped message and level as bar-separated fields, then idMarker=id and src,
        /// spt, request, requestMethod and app pairs separated by spaces.
        /// </summary>
        private StringBuilder BuildLogBase(LogType type, LogLevel level, string message, string idMarker, string id, AppInfo application)
        {
            // A null message becomes empty so the length used for capacity and the appended field
            // never fail on null.
            if(message == null)
            {
                message = string.Empty;
            }

            //Replace all occurrences of "|" in the field params and headers with \|
            //Sanitize user supplied data
            if (!string.IsNullOrEmpty(message))
            {
                // Backslashes are doubled first so the backslashes added for bars are not doubled
                // again: "a|b\c" becomes "a\|b\\c".
                message = message.Replace(@"\", @"\\");
                message = message.Replace("|", @"\|");
                // CRLF is replaced before a lone LF; in the reverse order CRLF would leave a raw
                // carriage return followed by a literal \n.
                message = message.Replace("\r\n", @"\n");
                message = message.Replace("\n", @"\n");
            }

            //Sometimes AppInfo is not passed, wrap in case where app is null
            string appName = string.Empty;
            // With no application the app field is empty; with an application that has no name it
            // is "-".
            if (application != null)
            {
                appName = application.AppName ?? CefNoValuePlaceholder;
            }

            // Outside a request Current is null and all four request fields stay "-".
            RequestContext context = _requestContext.Current;

            string requestUri = CefNoValuePlaceholder;
            string requestHost = CefNoValuePlaceholder;
            string requestPort = CefNoValuePlaceholder;
            string requestMethod = CefNoValuePlaceholder;

            if (context != null)
            {
                // Spaces in the URI become "<space>" because extension pairs are separated by
                // spaces and a raw space would split the request value.
                requestUri = context.Uri.Replace(" ", "<space>");
                requestHost = context.ProtectContext.LogSource;
                requestPort = context.Port.ToString();
                requestMethod = context.Method;
            }

            // Initial capacity only; appending beyond it just grows the builder.
            StringBuilder logBuilder = new StringBuilder(StaticLogLength + message.Length + requestUri.Length);

            logBuilder.Append(LogsHelper.GetHostAddress() ?? CefNoValuePlaceholder);
            logBuilder.Append(' ');
            logBuilder.Append(CefHeader);
            logBuilder.Append(LogsHelper.GetAgentVersion() ?? CefNoValuePlaceholder);
            logBuilder.Append(CefBar);
            // Enums are appended by name, so the type field reads e.g. "PROTECT" and the severity
            // field "WARN".
            logBuilder.Append(type);
            logBuilder.Append(CefBar);
            logBuilder.Append(message);
            logBuilder.Append(CefBar);
            logBuilder.Append(level);
            logBuilder.Append(CefBar);
            logBuilder.Append(idMarker);
            logBuilder.Append('=');
            logBuilder.Append(id);
            logBuilder.Append(' ');
            logBuilder.Append(CefSourceIp);
            logBuilder.Append('=');
            logBuilder.Append(requestHost);
            logBuilder.Append(' ');
            logBuilder.Append(CefSourcePort);
            logBuilder.Append('=');
            logBuilder.Append(requestPort);
            logBuilder.Append(' ');
            logBuilder.Append(CefRequest);
            logBuilder.Append('=');
            logBuilder.Append(requestUri);
            logBuilder.Append(' ');
            logBuilder.Append(CefRequestMethod);
            logBuilder.Append('=');
            logBuilder.Append(requestMethod);
            logBuilder.Append(' ');
            logBuilder.Append(CefAppName);
            logBuilder.Append('=');
            logBuilder.Append(appName);

            return logBuilder;
        }

        /// <summary>
        /// Masking takes precedence: if the masking manager returns a masked value it is used as
        /// is, without truncation; otherwise the raw value is sanitized.
        /// </summary>
        private string GetValueWithDataMaskingApplied(string name, string value, UserInputDTM userInput, UserInputType valueType)
        {
            // If we were provided a Name and Value, see if the Name and Value alone indicate we should mask
            if (_dataMaskingManager.TryGetMaskedValue(name, userInput, valueType, out string maskedValue))
            {
                return maskedValue;
            }

            return SanitizeForLog(value);
        }

        /// <summary>
        /// Null is returned unchanged. Truncation happens before line breaks are replaced, and each
        /// CR or LF becomes one space, so the length stays at most 256.
        /// </summary>
        private static string SanitizeForLog(string value)
        {
            if (value != null)
            {
                if (value.Length > MaximumLogCaptureSize)
                {
                    value = value.Substring(0, MaximumLogCaptureSize);
                }

                // replace linefeed and carriage returns with <space>
                value = value.Replace('\n', ' ');
                value = value.Replace('\r', ' ');
            }
            return value;
        }
    }
}
