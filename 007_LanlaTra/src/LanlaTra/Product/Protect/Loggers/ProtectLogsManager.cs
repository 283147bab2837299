namespace LanlaTra.Product.Protect.Loggers
{
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using DalteNo.TeamServerMessages.ServerStartup;
    using DalteNo.Utilities;
    using LanlaTra.Model.Http;
    using LanlaTra.Product.Loggers;
    using LanlaTra.Product.Protect.Rules;
    using LanlaTra.Product.Shared.DataMasking;
    using LanlaTra.Startup.Platform;
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// This class is responsible for logging messages to telrario secure logs.
    /// </summary>
    public class ProtectLogsManager : IProtectLogsManager
    {
        private readonly ISecurityFileLogger _securityFileLogger;
        private readonly ISyslogLogger _syslogLogger;
        private readonly IDataMaskingManager _dataMaskingManager;
        private readonly ISensorsEnvironment _sensorsEnvironment;

        /// <summary>
        /// This is the cap on the length of logged input values, and also the starting capacity of
        /// the message builders.
        /// </summary>
        private const int MaximumLogCaptureSize = 256;
        /// <summary>
        /// This is an estimate of the fixed part of a log line. It is added to the message and URI
        /// lengths to size the builder.
        /// </summary>
        private const int StaticLogLength = 200;

        private const string CefNoValuePlaceholder = "-";

        /// <summary>
        /// This is the Telrario Defend Header for logs.
        /// The standard is detailed below:
        /// CEF:Version|Device Vendor|Device Product|Device Version|DeviceEventClassId|Name|Severity
        /// </summary>
        private readonly string CefHeader;
        private const char CefBar = '|';

        // Telrario Extension values.
        private const string CefAppName = "app";

        // Known Telrario protection rule IDs.
        private const string CefDenylistId = "bli";
        private const string CefBotBlockId = "bbi";
        private const string CefVirtualPatchId = "vpi";
        private const string CefLogEnhancerId = "lei";
        private const string CefProtectionRuleId = "pri";

        // Request Extensions.
        private const string CefSourceIp = "src";
        private const string CefSourcePort = "spt";
        private const string CefRequest = "request";
        private const string CefRequestMethod = "requestMethod";

        // Additional content
        private const string CefOutcome = "outcome=";
        private const string Ineffective = "INEFFECTIVE";
        private const string Exploited = "EXPLOITED";
        private const string Blocked = "BLOCKED";
        private const string Suspicious = "SUSPICIOUS";
        private const string CefOutcomeSuccess = CefOutcome + "success";

        // For Protection Rule logging.
        private const string ProtRuleConfirmedAttackMsg = " had a value that successfully exploited ";
        private const string ProtRuleAttemptedAttackMsg = " had a value that matched a signature for, but did not successfully exploit, ";
        private const string ProtRuleConfirmedSignatureMsg = " had a value that matched an attack signature for ";
        private const string ProtRuleSuspiciousAttackMsgWithInput = " included a potential attack value that was detected as suspicious using ";
        private const string ProtRuleSuspiciousAttackMsgNoInput = "Suspicious activity indicates a potential attack using ";
        private const string ProtRulePotentialSignatureMsg = " had a value worth watching for an attack signature for ";
        private const string ProtRuleSafeSignatureMsg = " had a safe value that did not match an attack signature for ";
        private const string ProtRuleDivider = " - ";

        private const string LoggerName = "Telrario";
        private const string PatternLayout = "%m%n";

        // Policy log constants.
        private const int MaxParameters = 10;

        private const string Object = "{{O}}";
        private const string Method = "{{M}}";
        private const string ObjectClass = "{{O.class}}";
        private const string Return = "{{R}}";
        private const string ReturnClass = "{{R.class}}";

        private const string ParameterStart = "{{P";

        /// <summary>
        /// Gets a value indicating to the caller that logger is enabled for the specified level
        /// </summary>
        private bool IsDebugEnabled => _securityFileLogger?.IsDebugEnabled() == true;

        public bool IsTraceEnabled => _securityFileLogger?.IsTraceEnabled() == true;

        private bool IsWarnEnabled => _securityFileLogger?.IsWarnEnabled() == true;

        private bool IsSyslogEnabled => _syslogLogger?.Enabled == true;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProtectLogsManager"/> class.
        /// </summary>
        /// <param name="securityFileLogger">
        /// The security file logger.
        /// </param>
        /// <param name="syslogLogger">
        /// The syslog logger.
        /// </param>
        /// <param name="runtimeUtil">
        /// The runtime util.
        /// </param>
        /// <param name="sensorsEnvironment">
        /// The sensors environment.
        /// </param>
        public ProtectLogsManager(ISecurityFileLogger securityFileLogger, ISyslogLogger syslogLogger, IDataMaskingManager dataMaskingManager, IRuntimeUtil runtimeUtil, ISensorsEnvironment sensorsEnvironment)
        {
            _securityFileLogger = securityFileLogger;
            _syslogLogger = syslogLogger;
            _dataMaskingManager = dataMaskingManager;
            var framework = runtimeUtil.NetCore ?
                "Telrario Agent .NET Core" : "Telrario Agent .NET Framework";
            // The header always ends with a bar so that the agent version can be appended straight
            // after it in BuildLogBase.
            CefHeader = "CEF:0|Telrario Security|" + framework + "|";
            _sensorsEnvironment = sensorsEnvironment;
        }

        /// <summary>
        /// Logs a potential attack attempt that wasn't blocked.
        /// </summary>
        /// <param name="ruleId"> The rule id.</param>
        /// <param name="input"> The <see cref="UserInputDTM"/> </param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogAttemptedAttack(
            string ruleId, UserInputDTM input, ProtectInfo protectInfo)
        {
            // Returns early when neither sink would accept a WARN line, so the message is never
            // built for nothing.
            if (!IsWarnEnabled && !IsSyslogEnabled)
            {
                return;
            }

            var messageBuilder = new StringBuilder(MaximumLogCaptureSize);
            if (input == null)
            {
                messageBuilder.Append("An unsuccessful attack was detected against ");
                messageBuilder.Append(ruleId);
            }
            else
            {
                // The intro string comes from the input type. The name is added only when it is
                // non-empty, so an empty name leaves no stray space.
                messageBuilder.Append(GetIntroduction(input.Type));

                if (!string.IsNullOrEmpty(input.Name))
                {
                    messageBuilder.Append(' ');
                    messageBuilder.Append(SanitizeForLog(input.Name));
                }

                messageBuilder.Append(ProtRuleAttemptedAttackMsg);
                messageBuilder.Append(ruleId);
                messageBuilder.Append(ProtRuleDivider);
                messageBuilder.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
            }


            var conwfLogBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.WARN,
                messageBuilder.ToString(),
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            conwfLogBuilder.Append(' ');
            conwfLogBuilder.Append(CefOutcome);
            conwfLogBuilder.Append(Ineffective);

            if (IsWarnEnabled)
            {
                // The returned length is kept so that exactly this prefix can be removed again
                // afterwards.
                var timestampLength = PrependSecurityLogTimestamp(conwfLogBuilder);
                _securityFileLogger.Log(TeamServerLogLevel.WARN, conwfLogBuilder.ToString());

                // Strips the file-log timestamp again, so the same builder can carry a syslog
                // timestamp instead. Without this, syslog lines would start with two timestamps.
                conwfLogBuilder.Remove(0, timestampLength);
            }

            // The file log and syslog are checked separately, so either one can receive the line
            // without the other.
            if (!IsSyslogEnabled)
            {
                return;
            }

            PrependSyslogTimestamp(conwfLogBuilder);
            // All attempted attacks go to the probed syslog channel, whatever the rule is.
            _syslogLogger.LogProbedMessage(conwfLogBuilder.ToString());
        }

        /// <summary>
        /// Logs a confirmed attack signature match.
        /// </summary>
        /// <param name="ruleId"> The rule id.</param>
        /// <param name="inputType"> The type of data source </param>
        /// <param name="name">
        /// The name of the untrusted input.
        /// </param>
        /// <param name="value">
        /// The value passed into the HTTP request that caused the error.
        /// </param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogConfirmedAttackSignatureMatch(
            string ruleId,
            UserInputType inputType,
            string name,
            string value,
            ProtectInfo protectInfo)
        {
            // This and the other signature-match and list paths only write to the file log at
            // their own level. They never go to syslog.
            if (!IsDebugEnabled)
            {
                return;
            }

            var inputName = LogsHelper.GetFriendlyNameForInputType(inputType);
            // name is not null-checked here. A null name simply leaves a double space between the
            // input name and the message text.
            var messageString = inputName + " " + SanitizeForLog(name) +
                ProtRuleConfirmedSignatureMsg + ruleId + ProtRuleDivider +
                SanitizeForLog(value);

            var messageBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.DEBUG,
                messageString,
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            messageBuilder.Append(' ');
            messageBuilder.Append(CefOutcomeSuccess);

            PrependSecurityLogTimestamp(messageBuilder);
            _securityFileLogger.Log(TeamServerLogLevel.DEBUG, messageBuilder.ToString());
        }

        /// <summary>
        /// Logs an attack successfully exploiting a vulnerability
        /// </summary>
        /// <param name="ruleId"> the rule ID that handled the attack</param>
        /// <param name="input"> the input identified as containing the attack</param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        /// <param name="attackResult">
        /// flag to distinguish a successful attack from one the was blocked
        /// </param>
        public void LogSuccessfulAttack(
            string ruleId, UserInputDTM input, RuleAttackResult attackResult, ProtectInfo protectInfo)
        {
            // Returns early when neither sink would accept a WARN line, so the message is never
            // built for nothing.
            if (!IsWarnEnabled && !IsSyslogEnabled)
            {
                return;
            }

            var messageBuilder = new StringBuilder(MaximumLogCaptureSize);
            if (input == null)
            {
                messageBuilder.Append("An effective attack was detected against ");
                messageBuilder.Append(ruleId);
            }
            else
            {
                messageBuilder.Append(GetIntroduction(input.Type));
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

            var conwfLogBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.WARN,
                messageBuilder.ToString(),
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            conwfLogBuilder.Append(' ');
            conwfLogBuilder.Append(CefOutcome);
            conwfLogBuilder.Append(attackResult == RuleAttackResult.Exploited ?
                    Exploited : Blocked);

            if (IsWarnEnabled)
            {
                var timestampLength = PrependSecurityLogTimestamp(conwfLogBuilder);
                _securityFileLogger.Log(TeamServerLogLevel.WARN, conwfLogBuilder.ToString());

                // Strips the file-log timestamp again, so the same builder can carry a syslog
                // timestamp instead. Without this, syslog lines would start with two timestamps.
                conwfLogBuilder.Remove(0, timestampLength);
            }

            if (!IsSyslogEnabled)
            {
                return;
            }

            PrependSyslogTimestamp(conwfLogBuilder);
            // The outcome shown above is EXPLOITED only for Exploited and BLOCKED for every other
            // result. Syslog sends only the three listed results, so any other result value
            // reaches the file log but never syslog.
            switch (attackResult)
            {
                case RuleAttackResult.Blocked:
                    _syslogLogger.LogBlockedMessage(conwfLogBuilder.ToString());
                    break;
                case RuleAttackResult.BlockedOnEntry:
                    _syslogLogger.LogBlockedPerimeterMessage(conwfLogBuilder.ToString());
                    break;
                case RuleAttackResult.Exploited:
                    _syslogLogger.LogExploitedMessage(conwfLogBuilder.ToString());
                    break;
            }
        }

        /// <summary>
        /// Logs a potential attack attempt as suspicious activity
        /// </summary>
        /// <param name="ruleId"> the rule ID that handled the attack</param>
        /// <param name="input"> the input identified as containing the attack</param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogSuspiciousAttack(string ruleId, UserInputDTM input, ProtectInfo protectInfo)
        {
            // Returns early when neither sink would accept a WARN line, so the message is never
            // built for nothing.
            if (!IsWarnEnabled && !IsSyslogEnabled)
            {
                return;
            }

            var messageBuilder = new StringBuilder(MaximumLogCaptureSize);
            if (input == null)
            {
                messageBuilder.Append("A potential suspicious attack was detected against ");
                messageBuilder.Append(ruleId);
            }
            else
            {
                // UNKNOWN input uses a sentence that names no input and leaves out input.Name. The
                // rule id and value still follow.
                if (input.Type == UserInputType.UNKNOWN)
                {
                    messageBuilder.Append(ProtRuleSuspiciousAttackMsgNoInput);
                }
                else
                {
                    messageBuilder.Append(GetIntroduction(input.Type));
                    if (!string.IsNullOrEmpty(input.Name))
                    {
                        messageBuilder.Append(' ');
                        messageBuilder.Append(SanitizeForLog(input.Name));
                    }

                    messageBuilder.Append(ProtRuleSuspiciousAttackMsgWithInput);
                }

                messageBuilder.Append(ruleId);
                messageBuilder.Append(ProtRuleDivider);
                messageBuilder.Append(GetValueWithDataMaskingApplied(input.Name, input.Value, input, input.Type));
            }

            var conwfLogBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.WARN,
                messageBuilder.ToString(),
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            conwfLogBuilder.Append(' ');
            conwfLogBuilder.Append(CefOutcome);
            conwfLogBuilder.Append(Suspicious);

            if (IsWarnEnabled)
            {
                var timestampLength = PrependSecurityLogTimestamp(conwfLogBuilder);
                _securityFileLogger.Log(TeamServerLogLevel.WARN, conwfLogBuilder.ToString());

                // Strips the file-log timestamp again, so the same builder can carry a syslog
                // timestamp instead. Without this, syslog lines would start with two timestamps.
                conwfLogBuilder.Remove(0, timestampLength);
            }

            if (!IsSyslogEnabled)
            {
                return;
            }

            PrependSyslogTimestamp(conwfLogBuilder);
            _syslogLogger.LogSuspiciousMessage(conwfLogBuilder.ToString());
        }

        /// <summary>
        /// Logs a potential attack signature match.
        /// </summary>
        /// <param name="ruleId"> The rule id.</param>
        /// <param name="inputType"> The type of data source </param>
        /// <param name="name">
        /// The name of the untrusted input.
        /// </param>
        /// <param name="value">
        /// The value passed into the HTTP request that caused the error.
        /// </param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogPotentialAttackSignatureMatch(
            string ruleId,
            UserInputType inputType,
            string name,
            string value,
            ProtectInfo protectInfo)
        {
            if (!IsDebugEnabled)
            {
                return;
            }

            var inputName = LogsHelper.GetFriendlyNameForInputType(inputType);
            var messageString = inputName + " " + SanitizeForLog(name) +
                ProtRulePotentialSignatureMsg + ruleId + ProtRuleDivider +
                SanitizeForLog(value);

            var messageBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.DEBUG,
                messageString,
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            messageBuilder.Append(' ');
            messageBuilder.Append(CefOutcomeSuccess);

            PrependSecurityLogTimestamp(messageBuilder);
            _securityFileLogger.Log(TeamServerLogLevel.DEBUG, messageBuilder.ToString());
        }

        /// <summary>
        /// Logs a safe value that did not match an attack signature.
        /// </summary>
        /// <param name="ruleId"> The rule id.</param>
        /// <param name="inputType"> The type of data source </param>
        /// <param name="name">
        /// The name of the untrusted input.
        /// </param>
        /// <param name="value">
        /// The value passed into the HTTP request.
        /// </param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogNoAttackSignatureMatch(
            string ruleId,
            UserInputType inputType,
            string name,
            string value,
            ProtectInfo protectInfo)
        {
            if (!IsTraceEnabled)
            {
                return;
            }

            var inputName = LogsHelper.GetFriendlyNameForInputType(inputType);
            // Only this trace path masks the value. The other signature paths log the value only
            // sanitized and truncated, not masked.
            var messageString = inputName + " " + SanitizeForLog(name) +
                ProtRuleSafeSignatureMsg + ruleId + ProtRuleDivider +
                GetValueWithDataMaskingApplied(name, value, null, inputType);

            var messageBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.TRACE,
                messageString,
                CefProtectionRuleId,
                ruleId,
                protectInfo);

            messageBuilder.Append(' ');
            messageBuilder.Append(CefOutcomeSuccess);

            PrependSecurityLogTimestamp(messageBuilder);
            _securityFileLogger.Log(TeamServerLogLevel.TRACE, messageBuilder.ToString());
        }

        /// <summary>
        /// Logs an IP allow/denylist match.
        /// </summary>
        /// <param name="denylistId"> The ID of the IP allow/denylist that matches.</param>
        /// <param name="message"> The message to display. Should be generated by <see cref="TelrarioDenyList.GetLogMessage"/></param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogIPDenylistMatch(string denylistId, string message, ProtectInfo protectInfo)
        {
            if (!IsDebugEnabled)
            {
                return;
            }

            var logBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.DEBUG,
                message,
                CefDenylistId,
                denylistId,
                protectInfo);

            // The timestamp is inserted at the start of the line, so adding the outcome after it
            // still places the outcome at the end of the line.
            PrependSecurityLogTimestamp(logBuilder);
            logBuilder.Append(' ');
            logBuilder.Append(CefOutcomeSuccess);

            _securityFileLogger.Log(TeamServerLogLevel.DEBUG, logBuilder.ToString());
        }

        /// <summary>
        /// Logs a bot block match.
        /// </summary>
        /// <param name="message"> The message to display. Should be generated by <see cref="BotBlockerException.LogMessage"/></param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogBotBlock(string message, ProtectInfo protectInfo)
        {
            if (!IsDebugEnabled)
            {
                return;
            }

            var logBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.DEBUG,
                message,
                CefBotBlockId,
                "Telrario Bot Blocker",
                protectInfo);

            // The timestamp is inserted at the start of the line, so adding the outcome after it
            // still places the outcome at the end of the line.
            PrependSecurityLogTimestamp(logBuilder);
            logBuilder.Append(' ');
            logBuilder.Append(CefOutcomeSuccess);

            _securityFileLogger.Log(TeamServerLogLevel.DEBUG, logBuilder.ToString());
        }

        /// <summary>
        /// Logs an virtual patch match.
        /// </summary>
        /// <param name="virtualPatchId"> The ID of the virtual patch that was triggered.</param>
        /// <param name="message"> The message to display. Should be generated by <see cref="VirtualPatchException.LogMessage"/></param>
        /// <param name="protectInfo">
        /// The logging data transfer model containing relevant string data for logging
        /// to various logging modes.
        /// </param>
        public void LogVirtualPatch(string virtualPatchId, string message, ProtectInfo protectInfo)
        {
            if (!IsDebugEnabled)
            {
                return;
            }

            var logBuilder = BuildLogBase(
                LogType.SECURITY,
                TeamServerLogLevel.DEBUG,
                message,
                CefVirtualPatchId,
                virtualPatchId,
                protectInfo);

            // The timestamp is inserted at the start of the line, so adding the outcome after it
            // still places the outcome at the end of the line.
            PrependSecurityLogTimestamp(logBuilder);
            logBuilder.Append(' ');
            logBuilder.Append(CefOutcomeSuccess);

            _securityFileLogger.Log(TeamServerLogLevel.DEBUG, logBuilder.ToString());
        }

        /// <summary>
        /// The get introduction.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string GetIntroduction(UserInputType type)
        {
            // Name and value variants of cookies and parameters share one intro. Any type not
            // listed falls back to "The input".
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
        /// Prepends a RFC2822.UTC timestamp to a security log
        /// </summary>
        /// <param name="messageBuilder">
        /// The telrario message body builder
        /// </param>
        /// <returns>
        /// The length of the parent timestamp
        /// </returns>
        private int PrependSecurityLogTimestamp(StringBuilder messageBuilder)
        {
            var now = DateTimeOffset.Now;
            // Invariant culture keeps month names in English whatever the server locale is. The
            // colon is removed from the offset, so a line reads for example "Mar 05 2024
            // 14:03:07.123+0100 ".
            var timeStamp = now.ToString("MMM dd yyyy HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                            now.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", string.Empty) + " ";

            messageBuilder.Insert(0, timeStamp);
            return timeStamp.Length;
        }

        /// <summary>
        /// Prepends a RFC2822.UTC timestamp to a syslog message
        /// </summary>
        /// <param name="messageBuilder">
        /// The telrario message body builder
        /// </param>
        /// <returns>
        /// The length of the parent timestamp
        /// </returns>
        private int PrependSyslogTimestamp(StringBuilder messageBuilder)
        {
            var now = DateTimeOffset.Now;
            // This syslog-style stamp has no year, no milliseconds and no zone. It also uses the
            // current culture, unlike the security-log stamp above.
            var timeStamp = now.ToString("MMM dd HH:mm:ss") + " ";

            messageBuilder.Insert(0, timeStamp);
            return timeStamp.Length;
        }

        /// <summary>
        /// Build the base log message as a string builder.
        /// The body should not have a time stamp, it will be added after then entire message body is built in
        /// <see cref="PrependSecurityLogTimestamp"/> and <see cref="PrependSyslogTimestamp"/>
        /// </summary>
        /// <param name="type">
        /// The type of log message
        /// </param>
        /// <param name="level">
        /// The log level of the message
        /// </param>
        /// <param name="message">
        /// The message body
        /// </param>
        /// <param name="idMarker">
        /// The ID Marker Token for the log message
        /// </param>
        /// <param name="id">
        /// The ID of the log message being sent
        /// </param>
        /// <param name="protectInfo">
        /// The input data for the logger to build the message body from
        /// </param>
        /// <returns>
        /// The message builder
        /// </returns>
        private StringBuilder BuildLogBase(
            LogType type,
            TeamServerLogLevel level,
            string message,
            string idMarker,
            string id,
            ProtectInfo protectInfo)
        {
            var messageBase = message;

            // This is to create a proper message if null was passed in.
            if (messageBase == null)
            {
                // Only the working copy is replaced with empty. messageBase keeps the null, so
                // message.Length below is never read on null.
                message = string.Empty;
            }

            // Replace any characters that are not allowed by the CEF format.
            if (!string.IsNullOrEmpty(message))
            {
                // Backslashes must be escaped first. If this ran after the lines below, it would
                // double the backslashes those lines add, so "|" would end up as "\\\|".
                message = message.Replace("\\", "\\\\");
                // CRLF is replaced before a lone LF so that the pair becomes one "\n" escape, not
                // a stray CR followed by "\n".
                message = message.Replace("\r\n", "\\n");
                // A bare bar inside the Name field would split the CEF header into extra fields,
                // which would shift Severity and the extensions.
                message = message.Replace("|", "\\|");
                message = message.Replace("\n", "\\n");
            }

            // Extensions may not be present, so begin the process with default values.
            var appName = string.Empty;
            var sensorsApplicationInfo = _sensorsEnvironment.AppInfo;

            if (sensorsApplicationInfo != null)
            {
                // If AppInfo is missing entirely, appName stays empty, not "-". The placeholder is
                // used only when AppInfo is present but has no name.
                appName = sensorsApplicationInfo.AppName ?? CefNoValuePlaceholder;
            }

            // Spaces separate CEF extension pairs, so a raw space in the URI would end the request
            // value early. For example "/a b" is written as "/a<space>b".
            var requestUri = protectInfo.RequestData?.Uri?.Replace(" ", "<space>") ?? CefNoValuePlaceholder;
            var logSource = protectInfo.ProtectContext?.LogSource ?? CefNoValuePlaceholder;
            // Port is read through the null-conditional operator, so it becomes a nullable result.
            // The placeholder is used only when RequestData itself is null.
            var port = protectInfo.RequestData?.Port.ToString() ?? CefNoValuePlaceholder;
            var methodString = protectInfo.RequestData?.Method ?? CefNoValuePlaceholder;

            // Calculating the max possible length of the log with the given data
            var logBuilder = new StringBuilder((StaticLogLength + message.Length + requestUri.Length));

            // CEF:Version|Device Vendor|Device Product|Device Version|DeviceEventClassId|Name|Severity
            logBuilder.Append(LogsHelper.GetHostAddress() ?? CefNoValuePlaceholder)
                .Append(' ')
                .Append(CefHeader)
                .Append(LogsHelper.GetAgentVersion()?? CefNoValuePlaceholder)
                .Append(CefBar)
                .Append(type)
                .Append(CefBar)
                .Append(message)
                .Append(CefBar)
                .Append(level)
                .Append(CefBar)
                .Append(idMarker)
                .Append('=')
                .Append(id)
                .Append(' ')
                .Append(CefSourceIp)
                .Append('=')
                .Append(logSource)
                .Append(' ')
                .Append(CefSourcePort)
                .Append('=')
                .Append(port)
                .Append(' ')
                .Append(CefRequest)
                .Append('=')
                .Append(requestUri)
                .Append(' ')
                .Append(CefRequestMethod)
                .Append('=')
                .Append(methodString)
                .Append(' ')
                .Append(CefAppName)
                .Append('=')
                .Append(appName);

            return logBuilder;
        }

        /// <summary>
        /// Gets the data masking value for a specified parameter. This method will apply both
        /// locally and remotely set data masking rules. If a rule is applied, the value will
        /// either fit entirely within the <see cref="MaximumLogCaptureSize"/>, or it will be
        /// truncated to the maximum supported size, starting with the beginning of the data.
        /// </summary>
        /// <param name="name"> The parameter name</param>
        /// <param name="value"> The parameter value (unmodified).</param>
        /// <param name="userInput"> The <see cref="UserInputDTM"/>  source data. May be null in the case
        /// of an unknown user input parameter.</param>
        /// <param name="valueType"> The <see cref="UserInputType"/>  source data for either the param name
        /// or param value. Some user input values may have a destination path typing appended for
        /// data masking purposes (e.g. MULTIPART_FIELD_NAME_COOKIE_VALUE).</param>
        /// <returns>The safe value string.</returns>
        private string GetValueWithDataMaskingApplied(string name, string value, UserInputDTM userInput, UserInputType valueType)
        {
            // A masked value from the masking manager is returned exactly as the manager gave it.
            // Only an unmasked value is sanitized and truncated here.
            if (_dataMaskingManager.TryGetMaskedValue(name, userInput, valueType, out var maskedValue))
            {
                return maskedValue;
            }

            return SanitizeForLog(value);
        }

        /// <summary>
        /// Take in any string value and returns a sanitized version.
        /// Newlines are replaced with " " to prevent newline forgery,
        /// and the value is truncated to <see cref="MaximumLogCaptureSize"/>
        /// characters.  Returns null if the value passed in is null.
        /// </summary>
        /// <param name="value"> The value to be sanitized</param>
        /// <remarks> This is implemented as a static utility method for ease of testing.</remarks>
        /// <returns>The sanitized value</returns>
        private static string SanitizeForLog(string value)
        {
            // A null input gives null. StringBuilder.Append and string concatenation both treat
            // null as empty, so the caller writes nothing for it.
            if (value == null)
            {
                return null;
            }

            // Values are cut to 256 characters, keeping the start. A 300-character value loses its
            // last 44 characters.
            if (value.Length > MaximumLogCaptureSize)
            {
                // Trim the value by default, but this will cut off the end of the string
                value = value.Substring(0, MaximumLogCaptureSize);
            }

            // CR and LF are each turned into a space, so "\r\n" becomes two spaces. A logged value
            // therefore can never begin a new log line.
            value = value.Replace('\n', ' ');
            value = value.Replace('\r', ' ');

            return value;
        }

        /// <summary>
        /// Returns the string of the current time in a standardized TS2 format.
        /// </summary>
        /// <returns>The standardized current date/time string.</returns>
        private string GetCurrentDateString()
        {
            var settingsDateString = DateTimeOffset.Now;
            var dateString = settingsDateString.ToString("MMM dd yyyy HH:mm:ss.fff");
            var timeZoneString = settingsDateString.ToString("zzz");

            timeZoneString = timeZoneString?.Replace(":", string.Empty);
            return dateString + timeZoneString;
        }
    }
}
