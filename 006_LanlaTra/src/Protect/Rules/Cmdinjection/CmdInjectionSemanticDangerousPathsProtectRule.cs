/*
 * Inspects each command a process is about to run for references to a few sensitive system files,
 * after undoing shell tricks that could hide them. OnCommandExecuted returns early when the rule
 * is off, both inputs are empty, or a code or URL exclusion applies; otherwise it joins file name
 * and arguments into one string. CheckForDangerousPath runs the static scanner
 * ContainsDangerousPath and, on a hit, builds a sample through BuildReport, records it, and throws
 * when the rule is in blocking mode. Mode is the only mutable state, and Configure sets it.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionSemanticDangerousPathsProtectRule : IConfigurableProtectRule
    {
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// Collapses any run of slashes to one, so "//etc///passwd" becomes "/etc/passwd" before
        /// matching.
        /// </summary>
        private static readonly Regex RepeatedForwardSlashRegex = new Regex("//*", RegexOptions.Compiled);
        /// <summary>
        /// Matches "/./" and any immediate repeats such as "/././"; each match is replaced by a
        /// single slash, so "/etc/./passwd" still matches.
        /// </summary>
        private static readonly Regex SuperfluousCurrentDirectoryRegex = new Regex(@"/\./(\./)*", RegexOptions.Compiled);
        /// <summary>
        /// Matched as ordinal, case-insensitive substrings of the normalised command, so a hit
        /// anywhere counts, including inside a longer path.
        /// </summary>
        private static readonly string[] DangerousPaths =
            {
                "/etc/passwd",
                "/etc/shadow",
                "/etc/hosts",
            };

        public string Id => "cmd-injection-semantic-dangerous-paths";
        /// <summary>
        /// Get the <see cref="ProtectionMode"/> the rule is operating in. Static for the application.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        public CmdInjectionSemanticDangerousPathsProtectRule(IRequestContext requestContext,
                                                             IProtectSampleRecorder sampleRecorder,
                                                             IExclusionManager exclusionManager,
                                                             IHttpUtility httpUtility,
                                                             IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _ruleModeEvaluator = ruleModeEvaluator;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // Mode keeps its previous value until this runs; the evaluator receives both the
            // configuration key and the rule Id.
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.cmd-injection-semantic-dangerous-paths.mode", Id, null, appSettings);
        }

        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                return;
            }

            // The stack is only checked against exclusions when at least one Protect code
            // exclusion exists.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
            {
                if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                {
                    Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticDangerousPathsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting {Id} rule due to Code exclusion");
                    return;
                }
            }

            // Current may be null outside a request; then the URL exclusion check is skipped and
            // the command is still inspected.
            var requestContext = _requestContext.Current;
            if (requestContext != null && _exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, "cmd-injection-semantic-dangerous-paths", requestContext.Uri))
            {
                Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticDangerousPathsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion");
                return;
            }

            Logging.LogVerbose(() => $"{nameof(CmdInjectionSemanticDangerousPathsProtectRule)}.{nameof(OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // Joins with exactly one space unless the arguments already begin with one, e.g. "cat"
            // and "/etc/passwd" give "cat /etc/passwd"; a null file name with arguments leaves a
            // leading space.
            string fullCommand;
            if (string.IsNullOrEmpty(arguments))
            {
                fullCommand = fileName;
            }
            else if (arguments.StartsWith(" ", StringComparison.Ordinal))
            {
                fullCommand = fileName + arguments;
            }
            else
            {
                fullCommand = fileName + " " + arguments;
            }

            CheckForDangerousPath(requestContext, fullCommand, stack);
        }

        /// <summary>
        /// Checks for dangerous paths.
        /// </summary>
        private void CheckForDangerousPath(RequestContext requestContext, string fullCommand, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (!ContainsDangerousPath(fullCommand))
            {
                return;
            }

            // The mode is read once here, so the Effective flag, the Blocked flag, the attack
            // result and the exception all agree.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // When no request input can be matched to the command, a synthetic OTHER input
            // carrying the whole command is reported instead.
            if (!ProtectHelper.TryFindMatchingInput(_httpUtility, requestContext, fullCommand, out UserInputDTM input))
            {
                input = new UserInputDTM
                    {
                        Type = UserInputType.OTHER,
                        Name = string.Empty,
                        Value = fullCommand,
                    };
            }

            input.Applicable = true;
            input.ConfirmedAttack = true;
            // Effective is true only when the command is allowed to proceed, that is, outside
            // blocking mode.
            input.Effective = !shouldBlock;
            input.Time = DateTime.UtcNow;

            var ruleSample = BuildReport(fullCommand, input, shouldBlock, stack);

            var attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            // The sample is recorded before the exception is thrown, so blocked attempts are still
            // reported.
            _sampleRecorder.RecordSample(requestContext, Id, ruleSample, attackResult, true);

            if (shouldBlock)
            {
                // The exception propagates to the caller, so in ProcessStartEnter the rules called
                // after this one are not reached.
                throw new AttackBlockedException("Command injection dangerous path detected");
            }
        }

        /// <summary>
        /// Reports the whole command as the matched span, with StartIndex 0 and an inclusive
        /// EndIndex of Length - 1, e.g. 0 and 14 for the 15-character "cat /etc/passwd". The
        /// command is non-empty here because ContainsDangerousPath returns false for empty input,
        /// so EndIndex is never negative.
        /// </summary>
        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            var cmdInjectionDetails = new CmdInjectionDetailsDTM
            {
                Command = fullCommand,
                StartIndex = 0,
                EndIndex = fullCommand.Length - 1,
                Input = input,
            };

            // Serialised up front and wrapped in JRaw so the details JSON is embedded as-is in the
            // sample.
            var details = new JRaw(JsonUtil.SerializeObject(cmdInjectionDetails));

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time),
            };
        }

        /// <summary>
        /// Scans character by character with a three-state machine that removes shell variable
        /// expansions, then strips quoting and normalises slashes before substring matching.
        /// Example: in "cat $HOME/etc/passwd" the '$' and the name HOME are dropped and the
        /// following '/' returns the scan to Normal, leaving "cat /etc/passwd", which matches. A
        /// colon anywhere inside "${...}" returns true at once, without any path check.
        /// </summary>
        public static bool ContainsDangerousPath(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            var isStrippedCommand = new StringBuilder();
            ArgScanMode mode = ArgScanMode.Normal;

            for (int i = 0; i < command.Length; i++)
            {
                var currentChar = command[i];
                // Null at the last character, so every lookahead check fails there and a trailing
                // '$' is kept as plain text.
                var nextChar = i >= command.Length - 1 ? null : (char?)command[i + 1];

                switch (mode)
                {
                    case ArgScanMode.Normal:
                        // A '$' followed by a name character starts a bare expansion; the '$'
                        // itself is not appended.
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                            mode = ArgScanMode.Expansion;
                        }
                        else if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            // The extra increment skips the '{' so it is neither appended nor read
                            // again.
                            mode = ArgScanMode.BraceExpansion;
                            i++;
                        }
                        else
                        {
                            isStrippedCommand.Append(currentChar);
                        }

                        break;
                    case ArgScanMode.Expansion:
                        // A second '$' directly inside a name, as in "$A$B", is dropped and the
                        // scan stays in Expansion.
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                            continue;
                        }

                        if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            mode = ArgScanMode.BraceExpansion;
                            i++;
                        }
                        else if (!IsAllowedEnvVarChar(currentChar))
                        {
                            // The first non-name character ends the expansion and is kept, so
                            // "$HOME/x" leaves "/x"; the name characters themselves are dropped.
                            mode = ArgScanMode.Normal;
                            isStrippedCommand.Append(currentChar);
                        }

                        break;
                    case ArgScanMode.BraceExpansion:
                        // Any colon before the closing brace, as in "${X:0:1}", counts as a
                        // dangerous match immediately.
                        if (currentChar == ':')
                        {
                            return true;
                        }

                        if (currentChar == '}')
                        {
                            // The closing '}' is consumed without being appended; if the brace is
                            // never closed, the rest of the command is dropped.
                            mode = ArgScanMode.Normal;
                        }
                        //do nothing to keep spaces
                        break;
                    default:
                        // Unreachable while the enum has only its three modes.
                        throw new InvalidOperationException();
                }
            }

            //strip \ ' "
            isStrippedCommand.Replace("\\", "").Replace("'", "").Replace("\"", "");

            // Slash runs are collapsed before "/./" is removed, so "/etc//.//passwd" first becomes
            // "/etc/./passwd" and then "/etc/passwd".
            var stringToScan = isStrippedCommand.ToString();
            stringToScan = RepeatedForwardSlashRegex.Replace(stringToScan, "/");
            stringToScan = SuperfluousCurrentDirectoryRegex.Replace(stringToScan, "/");

            for (int i = 0; i < DangerousPaths.Length; i++)
            {
                if (stringToScan.IndexOf(DangerousPaths[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsExpansionStart(char currentChar, char? nextChar)
        {
            // Needs a name character after the '$', so "$ " or "$/" is not an expansion and the
            // '$' stays as text.
            return currentChar == '$' && IsAllowedEnvVarChar(nextChar);
        }

        private static bool IsBraceExpansionStart(char currentChar, char? nextChar)
        {
            return currentChar == '$' && nextChar == '{';
        }

        private static bool IsAllowedEnvVarChar(char? nextChar)
        {
            if (nextChar == null)
            {
                return false;
            }

            // Only ASCII letters, digits and underscore; any other character, including '-' or
            // '.', ends a variable name.
            return (nextChar >= 'a' && nextChar <= 'z') ||
                   (nextChar >= 'A' && nextChar <= 'Z') ||
                   (nextChar >= '0' && nextChar <= '9') ||
                   (nextChar == '_');
        }

        /// <summary>
        /// Normal copies text, Expansion drops a bare $NAME, and BraceExpansion drops everything
        /// through the closing brace.
        /// </summary>
        private enum ArgScanMode
        {
            Normal,
            Expansion,
            BraceExpansion,
        }
    }
}
