using System.Collections.Generic;
using System;
using System.Text;
using DalteNo.TeamServerMessages;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.Loggers.Protect
{
    /// <summary>
    /// The protect logs manager implementation, this class log agents messages related with protect.<para/>
    /// Dependencies are:<para/>
    /// - <see cref="IRequestContext"/>
    /// - <see cref="ISecurityFileLogger"/>
    /// - <see cref="ISyslogLogger"/>
    /// - <see cref="IDataMaskingManager"/>
    /// </summary>
    public class ProtectLogsManager : IProtectLogsManager
    {
        /// <summary>
        /// Initial size of the stringbuilders used
        /// to build the strings sent to syslog
        /// and the security log. They will expand
        /// if necessary, so the arbitrary choice
        /// doesn't matter.
        /// </summary>
        private const int DEFAULT_STRING_BUILDER_INITIAL_SIZE = 256;

        /// <summary>
        /// Length reserved for the fixed part of a CEF message,
        /// on top of the message body and the uri.
        /// </summary>
        private const int DEFAULT_MESSAGE_LENGTH = 200;

        /// <summary>
        /// Placeholder written into a CEF field when the request or the value is not available, so
        /// the field is never left empty.
        /// </summary>
        private const string NO_VALUE = "-";

        /// <summary>
        /// CEF extension keys written into every line by CreateCEF as key=value pairs.
        /// </summary>
        private const string Application = "app";
        /// <summary>
        /// Each of these keys is written as "key=id" right after the severity field and names the
        /// id that produced the event.
        /// </summary>
        private const string EXTENSION_BLOCK = "bli";
        private const string EXTENSION_BOT_BLOCK = "bbi";
        private const string EXTENSION_PATCH = "vpi";
        private const string EXTENSION_EFFECTIVE = "pri";
        private const string Src = "src";
        private const string Spt = "spt";
        private const string RequestUri = "request";
        private const string RequestMethod = "requestMethod";

        /// <summary>
        /// Appended after the extensions as "outcome=" plus one of the values below.
        /// </summary>
        private const string OUTCOME = "outcome=";
        private const string OUTCOME_INEFFECTIVE = "INEFFECTIVE";
        private const string OUTCOME_EXPLOITED = "EXPLOITED";
        private const string OUTCOME_BLOCKED = "BLOCKED";
        private const string OUTCOME_SUSPICIOUS = "SUSPICIOUS";
        private const string OUTCOME_SUCCESS_MESSAGE = "outcome=success";

        private const string ATTEMPTED_ATTACK_SUCCESS = " had a value that successfully exploited ";
        private const string ATTEMPTED_ATTACK_SIGNATURE = " had a value that matched a signature for, but did not successfully exploit, ";
        private const string CONFIRMED_SIGNATURE = " had a value that matched an attack signature for ";
        private const string ATTEMPTED_SUSPICIOUS_ATTACK = " included a potential attack value that was detected as suspicious using ";
        private const string SUSPICIOUS_ATTACK = "Suspicious activity indicates a potential attack using ";
        private const string POTENTIAL_ATTACK = " had a value worth watching for an attack signature for ";
        private const string NO_ATTACK_SIGNATURE = " had a safe value that did not match an attack signature for ";
        /// <summary>
        /// Separates the descriptive sentence from the (truncated or masked) input value in the CEF
        /// name field.
        /// </summary>
        private const string MESSAGE_DELIMITER = " - ";

        private readonly IRequestContext _requestContext;
        private readonly ISecurityFileLogger _fileLogger;
        private readonly ISyslogLogger _syslogLogger;
        private readonly IDataMaskingManager _dataMaskingManager;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="ISecurityFileLogger"/> is in debug mode.
        /// </summary>
        private bool IsFileDebugEnabled => _fileLogger?.IsDebugEnabled() ?? false;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="ISecurityFileLogger"/> is in trace mode.
        /// </summary>
        private bool IsFileTraceEnabled => _fileLogger?.IsTraceEnabled() ?? false;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="ISecurityFileLogger"/> is in warn mode.
        /// </summary>
        private bool IsFileWarnEnabled => _fileLogger?.IsWarnEnabled() ?? false;

        /// <summary>
        /// Gets a value that indicates whether the <see cref="ISyslogLogger"/> is enabled.
        /// </summary>
        private bool IsSyslogEnabled => _syslogLogger?.Enabled ?? false;

        /// <summary>
        /// runtimeUtil is read only here to choose the product name in the header; it is not kept.
        /// </summary>
        public ProtectLogsManager(
            IRequestContext requestContext,
            ISecurityFileLogger securityFileLogger,
            ISyslogLogger syslogLogger,
            IDataMaskingManager dataMaskingManager,
            IRuntimeUtil runtimeUtil)
        {
            _requestContext = requestContext;
            _fileLogger = securityFileLogger;
            _syslogLogger = syslogLogger;
            _dataMaskingManager = dataMaskingManager;

            // The header text is fixed for the life of the instance.
            if (runtimeUtil.NetCore)
            {
                _header = $"CEF:0|Telrario Security|Telrario Agent .NET Core|";
            }
            else
            {
                _header = $"CEF:0|Telrario Security|Telrario Agent .NET Framework|";
            }
        }

        /// <summary>
        /// Log no attack signature match for security preview.<para/>
        /// Define message security logs as TRACE
        /// </summary>
        public void LogNoAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            // This message and the attack messages go through EncodeInput; the other signature
            // messages only truncate.
            if (IsFileTraceEnabled)
            {
                // Create Message
                string log = LogsHelper.GetFriendlyNameForInputType(inputType) + " " + Truncate(name) + NO_ATTACK_SIGNATURE + ruleId + MESSAGE_DELIMITER + EncodeInput(name, value, null, inputType);

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.TRACE, log, EXTENSION_EFFECTIVE, ruleId, _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.TRACE, builder.ToString());
            }
        }

        /// <summary>
        /// Log signature match with an input associated.<para/>
        /// Define message security logs as DEBUG
        /// </summary>
        public void LogConfirmedAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            // Name and value are truncated to 256 characters with CR/LF replaced, then escaped
            // again in CreateCEF.
            if (IsFileDebugEnabled)
            {
                // Create Message
                string log = LogsHelper.GetFriendlyNameForInputType(inputType) + " " + Truncate(name) + CONFIRMED_SIGNATURE + ruleId + MESSAGE_DELIMITER + Truncate(value);

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.DEBUG, log, EXTENSION_EFFECTIVE, ruleId, _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.DEBUG, builder.ToString());
            }
        }

        /// <summary>
        /// Log signature match with an input not associated.<para/>
        /// Define message security logs as DEBUG
        /// </summary>
        public void LogPotentialAttackSignatureMatch(string ruleId, UserInputType inputType, string name, string value)
        {
            if (IsFileDebugEnabled)
            {
                // Create Message
                string log = LogsHelper.GetFriendlyNameForInputType(inputType) + " " + Truncate(name) + POTENTIAL_ATTACK + ruleId + MESSAGE_DELIMITER + Truncate(value);

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.DEBUG, log, EXTENSION_EFFECTIVE, ruleId, _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.DEBUG, builder.ToString());
            }
        }

        /// <summary>
        /// Log an attack was attempted in blocked mode.<para/>
        /// Define message security logs as WARN<para/>
        /// Define message syslog as PROBED<para/>
        /// </summary>
        public void LogAttemptedAttack(string ruleId, UserInputDTM input)
        {
            // The body is built once and shared by both sinks, so the work is skipped only when
            // neither sink wants it.
            if (IsFileWarnEnabled || IsSyslogEnabled)
            {
                // Create Message
                StringBuilder body = new StringBuilder(DEFAULT_STRING_BUILDER_INITIAL_SIZE);
                // A null input still produces a line, naming only the rule id.
                if (input != null)
                {
                    body.Append(GetInputType(input.Type));
                    // An empty or null name is left out together with its leading space, so the
                    // sentence reads "The header had a value..." without a gap.
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        body.Append(' ');
                        body.Append(Truncate(input.Name));
                    }
                    body.Append(ATTEMPTED_ATTACK_SIGNATURE);
                    body.Append(ruleId);
                    body.Append(MESSAGE_DELIMITER);
                    body.Append(EncodeInput(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    body.Append("An unsuccessful attack was detected against ");
                    body.Append(ruleId);
                }

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(
                        LogType.SECURITY,
                        LogLevel.WARN,
                        body.ToString(),
                        EXTENSION_EFFECTIVE,
                        ruleId,
                        _fileLogger?.Application);

                // Add final portion of message
                builder.Append(' ');
                // OUTCOME already holds the "=", so the result is, for example,
                // "outcome=INEFFECTIVE".
                builder.Append(OUTCOME);
                builder.Append(OUTCOME_INEFFECTIVE);

                // The file timestamp must come off again before the syslog copy is made; the
                // returned length is what makes the removal exact.
                if (IsFileWarnEnabled)
                {
                    // Add timestamp
                    int timestampLength = AddTimestampToCEF(builder);

                    // Log the builder
                    _fileLogger.Log(LogLevel.WARN, builder.ToString());

                    // Then strip off timestamp because Syslog adds its own
                    builder.Remove(0, timestampLength);
                }

                // Here the builder holds the body without the file timestamp, so only the syslog
                // timestamp is prefixed.
                if (IsSyslogEnabled)
                {
                    // Add the syslog timestamp
                    AddMoreToCef(builder);

                    _syslogLogger.LogProbedMessage(builder.ToString());
                }
            }
        }

        /// <summary>
        /// Log an attack succeeded in blocked mode.<para/>
        /// Define message security logs as WARN<para/>
        /// Define message syslog as BLOCKED<para/>
        /// </summary>
        public void LogSuccessfulAttack(string ruleId, UserInputDTM input, RuleAttackResult attackResult)
        {
            // Same two-sink flow as LogAttemptedAttack; only the wording and the outcome differ.
            if (IsFileWarnEnabled || IsSyslogEnabled)
            {
                // Create Message
                StringBuilder body = new StringBuilder(DEFAULT_STRING_BUILDER_INITIAL_SIZE);
                if (input != null)
                {
                    body.Append(GetInputType(input.Type));
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        body.Append(' ');
                        body.Append(Truncate(input.Name));
                    }
                    body.Append(ATTEMPTED_ATTACK_SUCCESS);
                    body.Append(ruleId);
                    body.Append(MESSAGE_DELIMITER);
                    body.Append(EncodeInput(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    body.Append("An effective attack was detected against ");
                    body.Append(ruleId);
                }

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(
                        LogType.SECURITY,
                        LogLevel.WARN,
                        body.ToString(),
                        EXTENSION_EFFECTIVE,
                        ruleId,
                        _fileLogger?.Application);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME);
                // Only Exploited reports EXPLOITED; Blocked, BlockedOnEntry and any other result
                // all report BLOCKED.
                builder.Append(attackResult == RuleAttackResult.Exploited ? OUTCOME_EXPLOITED : OUTCOME_BLOCKED);

                if (IsFileWarnEnabled)
                {
                    // Add timestamp
                    int timestampLength = AddTimestampToCEF(builder);

                    // Log the builder
                    _fileLogger.Log(LogLevel.WARN, builder.ToString());

                    // Then strip off timestamp because Syslog adds its own
                    builder.Remove(0, timestampLength);
                }

                // The syslog call is chosen by the result; any value other than the three checked
                // below builds the line but sends nothing to syslog.
                if (IsSyslogEnabled)
                {
                    // Add the syslog timestamp
                    AddMoreToCef(builder);

                    // and compare attack result to know the syslog method to use
                    if (attackResult == RuleAttackResult.Blocked)
                    {
                        _syslogLogger.LogBlockedMessage(builder.ToString());

                    }
                    else if (attackResult == RuleAttackResult.BlockedOnEntry)
                    {
                        _syslogLogger.LogBlockedPerimeterMessage(builder.ToString());

                    }
                    else if (attackResult == RuleAttackResult.Exploited)
                    {
                        _syslogLogger.LogExploitedMessage(builder.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Log a suspicious attack.<para/>
        /// Define message security logs as WARN<para/>
        /// Define message syslog as SUSPICIOUS<para/>
        /// </summary>
        public void LogSuspiciousAttack(string ruleId, UserInputDTM input)
        {
            if (IsFileWarnEnabled || IsSyslogEnabled)
            {
                // Create Message
                StringBuilder body = new StringBuilder(DEFAULT_STRING_BUILDER_INITIAL_SIZE);
                if (input != null)
                {
                    // UNKNOWN input drops the type label and name and uses a sentence that starts
                    // on its own.
                    if (input.Type != UserInputType.UNKNOWN)
                    {
                        body.Append(GetInputType(input.Type));
                        if (!string.IsNullOrEmpty(input.Name))
                        {
                            body.Append(' ');
                            body.Append(Truncate(input.Name));
                        }
                        body.Append(ATTEMPTED_SUSPICIOUS_ATTACK);
                    }
                    else
                    {
                        body.Append(SUSPICIOUS_ATTACK);
                    }
                    body.Append(ruleId);
                    body.Append(MESSAGE_DELIMITER);
                    body.Append(EncodeInput(input.Name, input.Value, input, input.Type));
                }
                else
                {
                    body.Append("A potential suspicious attack was detected against ");
                    body.Append(ruleId);
                }

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(
                        LogType.SECURITY,
                        LogLevel.WARN,
                        body.ToString(),
                        EXTENSION_EFFECTIVE,
                        ruleId,
                        _fileLogger?.Application);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME);
                builder.Append(OUTCOME_SUSPICIOUS);

                if (IsFileWarnEnabled)
                {
                    // Add timestamp
                    int timestampLength = AddTimestampToCEF(builder);

                    // Log the builder
                    _fileLogger.Log(LogLevel.WARN, builder.ToString());

                    // Then strip off timestamp because Syslog adds its own
                    builder.Remove(0, timestampLength);
                }

                if (IsSyslogEnabled)
                {
                    // Add the syslog timestamp
                    AddMoreToCef(builder);

                    _syslogLogger.LogSuspiciousMessage(builder.ToString());
                }
            }
        }

        /// <summary>
        /// Log that a blacklist ip address was found in request.<para/>
        /// Define message security logs as DEBUG
        /// </summary>
        public void LogIPBlacklistMatch(string blacklistId, string message)
        {
            // The message is used as given, without Truncate; CreateCEF still escapes backslashes,
            // pipes and line breaks.
            if (IsFileDebugEnabled)
            {
                // Create Message
                string log = message;

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.DEBUG, log, EXTENSION_BLOCK, blacklistId, _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.DEBUG, builder.ToString());
            }
        }

        /// <summary>
        /// Log a bot that was blocked.<para/>
        /// Define message security logs as <see cref="LogLevel.DEBUG"/>
        /// </summary>
        /// <param name="message">Assembled bot</param>
        public void LogBotBlock(string message)
        {
            // The rule id slot carries a fixed label, so bot blocks show "bbi=Telrario Bot
            // Blocker".
            if (IsFileDebugEnabled)
            {
                // Create Message
                string log = message;

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.DEBUG, log, EXTENSION_BOT_BLOCK, "Telrario Bot Blocker", _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.DEBUG, builder.ToString());
            }
        }

        /// <summary>
        /// Log that a virtual path was added.<para/>
        /// Define message security logs as DEBUG
        /// </summary>
        public void LogVirtualPatch(string virtualPatchId, string message)
        {
            if (IsFileDebugEnabled)
            {
                // Create Message
                string log = message;

                // Create StringBuilder with header and message body in it
                StringBuilder builder = CreateCEF(LogType.SECURITY, LogLevel.DEBUG, log, EXTENSION_PATCH, virtualPatchId, _fileLogger.Application);

                // Add timestamp
                AddTimestampToCEF(builder);

                // Add final portion of message
                builder.Append(' ');
                builder.Append(OUTCOME_SUCCESS_MESSAGE);

                // Log the builder
                _fileLogger.Log(LogLevel.DEBUG, builder.ToString());
            }
        }
        /// <summary>
        /// Longer, sentence-style labels for the WARN messages; the NAME and VALUE kinds of cookies
        /// and parameters map to the same text.
        /// </summary>
        private static string GetInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.BODY:
                    return "The body segment";

                case UserInputType.COOKIE_NAME:
                    return "The cookie";

                case UserInputType.COOKIE_VALUE:
                    return "The cookie";

                case UserInputType.HEADER:
                    return "The header";

                case UserInputType.PARAMETER_NAME:
                    return "The parameter";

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

                // Reached by any enum value not listed above.
                default:
                    return "The input";
            }
        }

        /// <summary>
        /// Adds a timestamp to the beginning of the CEF message
        /// </summary>
        /// <returns>The length of the timestamp added</returns>
        private int AddTimestampToCEF(StringBuilder builder)
        {
            // Uses local time with its offset so the line shows the zone it was written in.
            DateTimeOffset now = DateTimeOffset.Now;

            // Example: "Mar 05 2024 14:03:07.123" followed by the offset without its colon, such
            // as "+0100", then a space.
            string dt = now.ToString("MMM dd yyyy HH:mm:ss.fff");
            string tz = now.ToString("zzz").Replace(":", string.Empty);
            string timestamp = dt + tz + ' ';

            // Inserted at index 0 so the timestamp comes before the host address.
            builder.Insert(0, timestamp);
            // Returned so callers can remove exactly this prefix with builder.Remove(0, length).
            return timestamp.Length;
        }

        /// <summary>
        /// Adds syslog timestamp and that's it
        /// </summary>
        /// <returns>The timestamp length</returns>
        private int AddMoreToCef(StringBuilder builder)
        {
            // Syslog-style prefix with no year, milliseconds or zone, for example "Mar 05 14:03:07
            // ".
            DateTimeOffset now = DateTimeOffset.Now;

            string timestamp = $"{now.ToString("MMM dd HH:mm:ss")} ";
            builder.Insert(0, timestamp);
            return timestamp.Length;
        }

        /// <summary>
        /// Create the initial part of the CEF message, this includes
        /// source host address, header, agent version and request details
        /// </summary>
        /// <returns>StringBuilder so the rest of the parts can be appended</returns>
        private StringBuilder CreateCEF(
            LogType type,
            LogLevel level,
            string logMessage,
            string logEndpoint,
            string ruleId,
            AppInfo application)
        {
            // Escape order matters: backslashes first, so the backslashes added for pipes and
            // newlines are not doubled again.
            if (!string.IsNullOrEmpty(logMessage))
            {
                // Need to escape any of the illegal characters for log injection
                logMessage = logMessage.Replace("\\", "\\\\");
                logMessage = logMessage.Replace("|", "\\|");
                // CRLF is replaced before lone LF so a Windows line break becomes one "\n" rather
                // than two.
                logMessage = logMessage.Replace("\r\n", "\\n");
                logMessage = logMessage.Replace("\n", "\\n");
            }
            else
            {
                // Empty string rather than null, so the capacity sum below and the Append call are
                // well defined.
                logMessage = string.Empty;
            }

            // With no application info the app field is empty; with an application but no name it
            // is "-".
            string appName = string.Empty;
            if (application != null)
            {
                appName = application.AppName ?? NO_VALUE;
            }

            string uri = NO_VALUE;
            string sourceHost = NO_VALUE;
            string port = NO_VALUE;
            string method = NO_VALUE;
            // Outside a request every request field stays "-".
            if (_requestContext.Current != null)
            {
                // format space in uri so splunk link works 100%
                uri = _requestContext.Current.Uri.Replace(" ", "<space>");
                sourceHost = _requestContext.Current.ProtectContext.LogSource;
                port = _requestContext.Current.Port.ToString();
                method = _requestContext.Current.Method;
            }

            // This only sizes the buffer up front; the builder grows past it if needed.
            var ret = new StringBuilder(DEFAULT_MESSAGE_LENGTH + logMessage.Length + uri.Length);

            // Field order follows the CEF header: host, then the CEF:0|vendor|product| header,
            // version, event class, name, severity, then extensions.
            ret.Append(LogsHelper.GetHostAddress() ?? NO_VALUE);
            ret.Append(' ');
            ret.Append(_header);
            ret.Append(LogsHelper.GetAgentVersion() ?? NO_VALUE);
            ret.Append('|');
            // The enum name is written, for example SECURITY, and the level name, for example
            // WARN, is the severity.
            ret.Append(type);
            ret.Append('|');
            ret.Append(logMessage);
            ret.Append('|');
            ret.Append(level);
            ret.Append('|');
            ret.Append(logEndpoint);
            ret.Append('=');
            ret.Append(ruleId);
            ret.Append(' ');
            ret.Append(Src);
            ret.Append('=');
            ret.Append(sourceHost);
            ret.Append(' ');
            ret.Append(Spt);
            ret.Append('=');
            ret.Append(port);
            ret.Append(' ');
            ret.Append(RequestUri);
            ret.Append('=');
            ret.Append(uri);
            ret.Append(' ');
            ret.Append(RequestMethod);
            ret.Append('=');
            ret.Append(method);
            ret.Append(' ');
            ret.Append(Application);
            ret.Append('=');
            ret.Append(appName);

            return ret;
        }

        /// <summary>
        /// Depending on the mask setting, mask the given input value, or just Truncate the user's value
        /// </summary>
        /// <param name="name">the input name, aka parameter name, header name</param>
        /// <param name="value">the value to potentially be masked</param>
        /// <param name="input">the input</param>
        /// <param name="inputType">the input type</param>
        /// <returns>the given value, Truncated, or the value masked</returns>
        private string EncodeInput(string name, string value, UserInputDTM input, UserInputType inputType)
        {
            // When masking applies, the masked value is used as returned and is not truncated;
            // otherwise the raw value is truncated.
            return _dataMaskingManager.TryGetMaskedValue(name, input, inputType, out var updatedValue) ? updatedValue : Truncate(value);
        }

        /// <summary>
        /// Truncates the value to a certain length, since this may be user generated
        /// </summary>
        /// <param name="value">The property to change</param>
        /// <returns>The value shortened or null if value is null</returns>
        private static string Truncate(string value)
        {
            if (value == null)
            {
                return null;
            }

            string temp = value;
            int length = value.Length;
            // Example: a 300-character value keeps its first 256 characters; shorter values keep
            // their length.
            int maxLength = 256;
            if (length > maxLength)
            {
                temp = temp.Substring(0, maxLength);
            }

            // remove line-feeds and carriage-returns from any input string
            temp = temp.Replace('\n', ' ');
            temp = temp.Replace('\r', ' ');

            return temp;
        }

        /// <summary>
        /// Start of all CEF messages
        /// CEF:Version|Device Vendor|Device Product|Device Version|Device Event Class ID|Name|Severity|[Extensions]
        /// </summary>
        private readonly string _header;

        private string GetTimestamp()
        {
            DateTimeOffset now = DateTimeOffset.Now;

            string dt = now.ToString("MMM dd yyyy HH:mm:ss.fff");
            string tz = now.ToString("zzz").Replace(":", string.Empty);

            return dt + tz;
        }
    }
}
