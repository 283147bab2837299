using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using Newtonsoft.Json.Linq;
using NLog;
using LanlaTra.Utilities;
using LanlaTra.Product.Protect.AgentLib;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Details;
using NLog.Fluent;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    /// <summary>
    /// A command injection protect rule that checks for the use of dangerous system paths. 
    /// This becomes more complex with commands like make that have effectively arbitrary payloads 
    /// and so those things are ignored here.
    /// </summary>
    ///
    /// Assumptions:
    /// * we check for common dangerous paths in any cmd argument
    /// * no shell metachars allowed in cmds (; | || && & etc.)
    /// * an obvious tool for path manipulation (like cat, grep, find, etc.)
    ///
    /// Evidence for blocking based on the existence of a cmd exec with an arg containing
    /// a dangerous path (/etc/passwd, /etc/shadow, etc.)
    ///
    public class CmdInjectionSemanticDangerousPathsProtectRule : ICmdInjectionProtectRule, IConfigurableProtectRule
    {
        public string Id => "cmd-injection-semantic-dangerous-paths";
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// Types of paths used for auto detection of this type of attack.
        /// </summary>
        private static readonly string[] DangerousPaths = { "/etc/passwd", "/etc/shadow", "/etc/hosts" };
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CmdInjectionSemanticDangerousPathsProtectRule));
        /// <summary>
        /// Matches one or more slashes; replacing them with "/" collapses "a///b" to "a/b".
        /// </summary>
        private static readonly Regex RepeatedForwardSlashRegex = new Regex("//*", RegexOptions.Compiled);
        /// <summary>
        /// Matches "/./" and any further "./" after it, as in "/././".
        /// </summary>
        private static readonly Regex SuperfluousCurrentDirectoryRegex = new Regex(@"/\./(\./)*", RegexOptions.Compiled);

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IProtectAgentLibWrapperFactory _protectAgentLibWrapperFactory;

        private IProtectAgentLib _protectAgentLib;
        private bool _useAgentLib;

        public CmdInjectionSemanticDangerousPathsProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer,
                                                             IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager,
                                                             IHttpUtility httpUtility, IProtectRuleModeEvaluator ruleModeEvaluator,
                                                             IProtectDataSanitizer protectDataSanitizer, IProtectAgentLibWrapperFactory protectAgentLibWrapperFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _httpUtility = httpUtility;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _protectAgentLibWrapperFactory = protectAgentLibWrapperFactory;
        }

        /// <summary>
        /// Configures this instance.
        /// </summary>
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-semantic-dangerous-paths.mode", Id);
            _useAgentLib = _config.GetBoolValue("agent.dotnet.feature_flags.enable_agent_lib");

            if (_useAgentLib)
            {
                Logger.Trace("Cmd Injection Semantic Dangerous Path analysis configured to use AgentLib.");

                // if the AgentLib is not available or fails to initialize, then we'll fall back to the standard analysis
                if (!_protectAgentLibWrapperFactory.TryCreate(out _protectAgentLib))
                {
                    Logger.Warn("Failed to create AgentLib. Cmd Injection Semantic Dangerous Path analysis will use agent analysis.");
                    // Falling back here means CheckForDangerousPath uses ContainsDangerousPath for
                    // every command.
                    _useAgentLib = false;
                }
            }
        }

        /// <summary>
        /// Called when command is executed.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="arguments">The command arguments.</param>
        /// <param name="stack">The stack.</param>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Only one of the two needs to be non-empty. A null fileName with arguments gives a
            // command starting with a space.
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            // Excluded requests are skipped before any command string is built or scanned.
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            string fullCommand;

            // We special-case this since it can happen with cmds that take more than
            // a single arg as a single string like bash -c "ls -la /foo/bar "
            if (string.IsNullOrEmpty(arguments))
            {
                fullCommand = fileName;
            }
            else
            {
                // When running under mono, we are getting args that end with a space,
                // even though all other indications from Process.Start are otherwise normal.
                // Fortunately, running that command line as-is works fine, so we are dealing
                // with some weird mono issue here. To avoid issues in the downstream
                // callstack, lets just slightly change our full string format to reflect
                // the fact that we are seeing two variants here.
                fullCommand = arguments.StartsWith(" ", StringComparison.Ordinal) ? fileName + arguments : fileName + " " + arguments;
            }

            CheckForDangerousPath(ProtectInfo.Create(threadData), fullCommand, stack);
        }

        /// <summary>
        /// Checks for dangerous path.
        /// </summary>
        /// <param name="protectInfo">The protect information.</param>
        /// <param name="fullCommand">The 'full command' (e.g., exe + arguments).</param>
        /// <param name="stack">The stack.</param>
        /// <exception cref="AttackBlockedException">Command injection dangerous path detected by " + Id</exception>
        private void CheckForDangerousPath(ProtectInfo protectInfo, string fullCommand, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // _protectAgentLib is used only when Configure set _useAgentLib after a successful
            // TryCreate.
            var checkForDangerousPath = _useAgentLib
                ? _protectAgentLib.DoesCommandContainDangerousPath(fullCommand)
                : ContainsDangerousPath(fullCommand);

            if (_useAgentLib)
            {
                Logger.Trace($"{nameof(OnCommandExecuted)}: Cmd '{fullCommand}' via AgentLib. Result: {checkForDangerousPath}");
            }

            if (!checkForDangerousPath)
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // When no request input contains the command, the whole command is reported as input
            // of unknown type, so the report always carries an input.
            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, protectInfo.RequestData, fullCommand, out UserInputDTM input))
            {
                input = new UserInputDTM
                {
                    Type = UserInputType.UNKNOWN,
                    Name = string.Empty,
                    Value = fullCommand
                };
            }

            input.Applicable = true;

            input.ConfirmedAttack = true;
            // The attack counts as effective only when it is allowed to run.
            input.Effective = !shouldBlock;
            input.Time = DateTime.UtcNow;

            var report = BuildReport(fullCommand, input, shouldBlock, stack);

            // The sample is recorded before any exception is thrown, so blocked attacks are
            // recorded too.
            _sampleRecorder.RecordSample(protectInfo, Id, report, shouldBlock
                ? RuleAttackResult.BLOCKED
                : RuleAttackResult.EFFECTIVE,
            shouldBlock: true);

            if (shouldBlock)
            {
                // Throwing here stops the command from being started when in blocking mode.
                throw new AttackBlockedException("Command injection dangerous path detected by " + Id);
            }
        }

        /// <summary>
        /// Builds the report.
        /// </summary>
        /// <param name="fullCommand">The complete command string.</param>
        /// <param name="input">The input.</param>
        /// <param name="shouldBlock">if set to <c>true</c> [should block].</param>
        /// <param name="stack">The stack.</param>
        /// <returns>Report.</returns>
        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The report marks the whole command as the matched span, from 0 to its length.
            var detailsDTM = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = 0,
                EndIndex = fullCommand.Length,
                Input = input
            };

            // Details are sanitized before serialization. JRaw embeds the resulting JSON text
            // without encoding it again.
            JRaw details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(detailsDTM)));

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Non-tokenizing method to look for dangerous paths in a command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>True if we see a known-dangerous path in the cmd, else false.</returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public static bool ContainsDangerousPath(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            StringBuilder cmdBuilder = new StringBuilder();
            var scanMode = ArgScanMode.Normal;
            // Shell expansions are dropped so a path split by them still matches; "cat
            // /etc/pass${X}wd" is reduced to "cat /etc/passwd".
            for (int i = 0, commandLength = command.Length; i < commandLength; i++)
            {
                char currentChar = command[i];
                // At the last character nextChar is null, so a trailing '$' is not an expansion
                // start and is appended as is.
                char? nextChar = i < command.Length - 1 ? command[i + 1] : new char?();

                switch (scanMode)
                {
                    case ArgScanMode.Normal:
                        // start of a variable expansion
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                            scanMode = ArgScanMode.Expansion;
                        }
                        // start of a bracket expansion
                        else if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            scanMode = ArgScanMode.BraceExpansion;
                            // Skips the '{' so it is not read as part of the brace body.
                            i++;
                        }
                        else
                        {
                            cmdBuilder.Append(currentChar);
                        }

                        break;
                    // Inside $NAME, letters, digits and '_' are dropped along with the '$', so
                    // "$HOME/etc/passwd" leaves "/etc/passwd".
                    case ArgScanMode.Expansion:
                        // a second appearance of "$" ends an expansion then starts a new one.
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                        }
                        // $ with brace starts a bracket expansion
                        else if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            scanMode = ArgScanMode.BraceExpansion;
                            // Skips the '{' here too; the '$' and '{' are never appended.
                            i++;
                        }
                        // a char not allowed in a variable name ends the expansion and is added
                        else if (!IsAllowedEnvVarChar(currentChar))
                        {
                            // The first character that cannot belong to the name ends the
                            // expansion and is kept.
                            scanMode = ArgScanMode.Normal;
                            cmdBuilder.Append(currentChar);
                        }

                        break;
                    case ArgScanMode.BraceExpansion:
                        // colon ends the expansion deterministically, so it is one of the signs of an attack here.
                        if (currentChar == ':')
                        {
                            // Any colon inside ${...} is reported as a detection on its own,
                            // whether or not a listed path follows.
                            return true;
                        }

                        // closing brace ends expansion
                        else if (currentChar == '}')
                        {
                            scanMode = ArgScanMode.Normal;
                        }

                        break;
                    default:
                        // Only reached if a new scan mode is added without a case here.
                        throw new InvalidOperationException();
                }
            }

            // Remove escape characters and quotes
            cmdBuilder.Replace(@"\", "").Replace("'", "").Replace("\"", "");

            // Quotes and backslashes have already been stripped, so "/etc/pa\ss'w'd" becomes
            // "/etc/passwd" before matching. An unclosed "${" drops everything after it, and only
            // the text before it is checked.
            var command1 = cmdBuilder.ToString();
            // Slashes are collapsed before "/./" runs are removed, so that pattern sees single
            // slashes. For example, "/etc/.//./passwd" becomes "/etc/././passwd" and then
            // "/etc/passwd".
            command1 = RepeatedForwardSlashRegex.Replace(command1, "/");
            command1 = SuperfluousCurrentDirectoryRegex.Replace(command1, "/");

            for (var i = 0; i < DangerousPaths.Length; i++)
            {
                var dangerousPath = DangerousPaths[i];
                // The match is a case-insensitive substring test, so "/ETC/PASSWD" and
                // "/etc/hosts.allow" also count.
                if (command1.IndexOf(dangerousPath, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsExpansionStart(char currentChar, char? nextChar) =>
            currentChar == '$' && IsAllowedEnvVarChar(nextChar);

        private static bool IsBraceExpansionStart(char currentChar, char? nextChar) =>
            currentChar == '$' && nextChar == '{';

        /// <summary>
        /// A null next character means the end of the command and never counts as a name character.
        /// </summary>
        private static bool IsAllowedEnvVarChar(char? nextChar) =>
            nextChar != null && // strings and chars aren't nullable by default, so we have to check this
            ((nextChar >= 'a' && nextChar <= 'z') ||
             (nextChar >= 'A' && nextChar <= 'Z') ||
             (nextChar >= '0' && nextChar <= '9') ||
             nextChar == '_');

        private enum ArgScanMode
        {
            Normal,
            Expansion,
            BraceExpansion
        }
    }
}
