using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Protect.Interop.Http;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Session;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    /// <summary>
    /// Rule that detects OS commands built directly from user input.
    /// OnCommandExecuted is invoked by sensor code whenever a command is executed.
    /// </summary>
    public class CmdInjectionCommandBackdoorsProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        /// <summary>
        /// Maximum number of tracked inputs for which input is still considered worth watching.
        /// </summary>
        private const int MaxParameterCount = 200;

        /// <summary>
        /// The result given for input worth watching.
        /// </summary>
        private static readonly InputEvaluation WorthWatching = new InputEvaluation(EvaluationResult.WORTH_WATCHING);

        /// <summary>
        /// Request context being operated upon
        /// </summary>
        private readonly IRequestContext requestContext;

        /// <summary>
        /// Sample recorder.
        /// </summary>
        private readonly IProtectSampleRecorder sampleRecorder;

        /// <summary>
        /// The exclusion manager
        /// </summary>
        private readonly IExclusionManager exclusionManager;

        /// <summary>
        /// The mode evaluator
        /// </summary>
        private readonly IProtectRuleModeEvaluator modeEvaluator;

        /// <summary>
        /// Gets the definite attack threshold.
        /// </summary>
        public int DefiniteAttackThreshold { get; }

        /// <summary>
        /// Gets the worth watching threshold.
        /// </summary>
        public int WorthWatchingThreshold { get; }

        /// <summary>
        /// Gets the rule id.
        /// </summary>
        public string Id => "cmd-injection-command-backdoors";

        /// <summary>
        /// Gets the mode we are operating in.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requestContext">the request context associated with this rule</param>
        /// <param name="sampleRecorder">the shared protect sample recorder/processor</param>
        /// <param name="exclusionManager">The exclusion manager</param>
        /// <param name="ruleModeEvaluator">The rule mode evaulator</param>
        public CmdInjectionCommandBackdoorsProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            this.requestContext = requestContext;
            this.sampleRecorder = sampleRecorder;
            this.exclusionManager = exclusionManager;
            this.modeEvaluator = ruleModeEvaluator;

            // The rule stays inert until Configure sets a mode, because OnCommandExecuted returns
            // at once while OFF.
            Mode = ProtectionMode.OFF;
        }

        /// <summary>
        /// Sets protect settings
        /// </summary>
        /// <param name="config">the local configuration</param>
        /// <param name="appSettings">Settings associated with the app.</param>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // The mode comes from the per-rule configuration key, falling back on app settings as
            // the evaluator decides.
            Mode = modeEvaluator.GetMode(
                config,
                "protect.rules.cmd-injection-command-backdoors.mode",
                Id,
                appSettings: appSettings);
        }

        /// <summary>
        /// This rule does not configure any searchers
        /// </summary>
        /// <param name="searcherSettings">searcher settings</param>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
        }

        /// <summary>
        /// Invoked when an OS command is executed.
        /// </summary>
        /// <param name="fileName">the cmd being executed</param>
        /// <param name="arguments">the arguments being passed to the command</param>
        /// <param name="stack">the associated stack trace</param>
        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {

            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // A null fileName with non-empty arguments still proceeds; the command then begins
            // with the arguments.
            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                // Insufficient information to evaluate
                return;
            }

            var requestContext = this.requestContext.Current;
            if (requestContext?.ProtectContext == null)
            {
                // Not executed within a protected request
                return;
            }

            // Handle rule exclusions
            if (exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
            {
                if (exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                {
                    Logging.LogVerbose(() =>
                        $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(this.OnCommandExecuted)}: Not inspecting {Id} rule due to Code exclusion");
                    return;
                }
            }

            // check if URL is disabled
            if (exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, requestContext.Uri))
            {
                Logging.LogVerbose(() =>
                    $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(this.OnCommandExecuted)}: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion");
                return;
            }

            Logging.LogVerbose(() => $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(this.OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");
            var command = fileName;
            if (!string.IsNullOrEmpty(arguments))
            {
                // A single space is inserted only when the arguments do not already begin with
                // one; after whitespace stripping this does not change matching, only the recorded
                // command text.
                command += (arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + arguments;
            }

            // The blocking decision is taken once and reused, so the recorded result and the throw
            // always agree.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var sample = FindInjections(command, requestContext, stack, shouldBlock);
            if (sample != null)
            {
                // We only throw when blocking; turning the AttackBlockedException into
                // a response is left to the request pipeline.
                var result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Suspicious;
                // The sample is recorded before the throw, so a blocked attack is still reported.
                sampleRecorder.RecordSample(requestContext, Id, sample, result, true);
                if (shouldBlock)
                {
                    throw new AttackBlockedException("Command injection backdoor detected");
                }
            }
        }

        /// <summary>
        /// Runs some inspections and determine if we found any user input that
        /// goes into a command string as potential conkstituents.
        /// </summary>
        /// <param name="fullCommand">full command being executed (including command and all arguments)</param>
        /// <param name="requestContext">The request context associated with this injection</param>
        /// <param name="stack">the stacktrace associated with the command</param>
        /// <param name="shouldBlock">whether we're blocking or not</param>
        /// <returns>sample data if detected an injected user input, null otherwise.</returns>
        public static ProtectRuleSampleDTM FindInjections(
            string fullCommand,
            RequestContext requestContext,
            List<ProtectionRuleSampleStackTraceElement> stack,
            bool shouldBlock)
        {
            // Stripping all whitespace is what lets the shell heuristics and the prefix/suffix
            // tests ignore spacing differences between the input and the launched command.
            var trimmedCommand = StripWhiteSpace(fullCommand);
            if (!string.IsNullOrEmpty(trimmedCommand))
            {
                var isShellCommand = IsShellCommand(trimmedCommand);
                // The first input that matches wins; later inputs are not examined, so one sample
                // is recorded per command at most.
                foreach (var input in GetUserInput(requestContext))
                {
                    // An input that is all whitespace strips to empty and is skipped; the length
                    // filters only drop values of two characters or fewer before stripping.
                    var trimmed = StripWhiteSpace(input.Value);
                    if (string.IsNullOrEmpty(trimmed))
                    {
                        continue;
                    }
                    // Both sides are whitespace-stripped, so input "rm -rf" matches a command "rm
                    // -rf /tmp" (both compare as "rm-rf..."). The suffix test applies only to
                    // shell calls, where the tail is the script handed to the shell.
                    var matches = (isShellCommand && trimmedCommand.EndsWith(trimmed, StringComparison.OrdinalIgnoreCase)) ||
                                  trimmedCommand.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase);
                    if (matches)
                    {
                        input.Applicable = true;
                        input.ConfirmedAttack = true;
                        // Effective is set to the inverse of blocking, so a blocked command is
                        // recorded as not effective.
                        input.Effective = !shouldBlock;
                        input.Time = DateTime.UtcNow;
                        // The sample keeps the unstripped command, so indexes in the details refer
                        // to the text as launched.
                        return CreateSample(fullCommand, input, shouldBlock, stack);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Is this input type applicable for this rule?
        /// </summary>
        /// <param name="inputType">the input type</param>
        /// <returns>true if applicable for this rule, false otherwise</returns>
        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.UNKNOWN:
                case UserInputType.DWR_VALUE:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.COOKIE_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Marks input longer than two characters as worth watching while the request
        /// holds no more than the maximum number of tracked inputs for this rule.
        /// </summary>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            var ctx = requestContext.Current?.ProtectContext;
            // The count is taken before this input is tracked, so up to 201 inputs can be marked
            // while the count is at most 200. A null value would throw here.
            if (ctx != null && value.Length > 2 && ctx.GetInputs(Id).Count <= MaxParameterCount)
            {
                return WorthWatching;
            }

            return null;
        }

        /// <summary>
        /// Creates a sample.
        /// </summary>
        /// <param name="fullCommand">the full command being executed</param>
        /// <param name="input">the input that caused the commands</param>
        /// <param name="shouldBlock">whether it should block</param>
        /// <param name="stack">the stack trace</param>
        /// <returns>the sample describing the injection</returns>
        private static ProtectRuleSampleDTM CreateSample(
            string fullCommand,
            UserInputDTM input,
            bool shouldBlock,
            List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The search uses the unstripped input against the unstripped command, so it can miss
            // when spacing differs; a miss is reported as start index 0.
            var index = fullCommand.IndexOf(input.Value, StringComparison.OrdinalIgnoreCase);
            var detail = new JRaw(
                JsonUtil.SerializeObject(
                    new CmdInjectionDetailsDTM
                    {
                        Command = fullCommand,
                        StartIndex = index >= 0 ? index : 0,
                        EndIndex = fullCommand.Length - 1,
                        Input = input
                    }));
            return new ProtectRuleSampleDTM
            {
                Details = detail,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };
        }

        /// <summary>
        /// Go through all the input available, but only the ones we normally care about
        /// </summary>
        /// <param name="requestContext">the request context to get input from</param>
        /// <returns>an enumeration of usable input</returns>
        private static IEnumerable<UserInputDTM> GetUserInput(RequestContext requestContext)
        {
            foreach (var key in requestContext.Parameters)
            {
                // Names and values of two characters or fewer are skipped, matching the length
                // floor used in EvaluateInput.
                if (key.Key.Length > 2)
                {
                    yield return new UserInputDTM
                    {
                        Name = key.Key,
                        Value = key.Key,
                        Type = UserInputType.PARAMETER_NAME
                    };
                }

                foreach (var val in key.Value.Where(val => val.Length > 2))
                {
                    yield return new UserInputDTM
                    {
                        Name = key.Key,
                        Value = val,
                        Type = UserInputType.PARAMETER_VALUE
                    };
                }
            }

            foreach (var header in requestContext.Headers)
            {
                foreach (var val in header.Value.Where(val => val.Length > 2))
                {
                    yield return new UserInputDTM
                    {
                        Name = header.Key,
                        Value = val,
                        Type = UserInputType.HEADER
                    };
                }
            }

            // Inputs tracked for this rule during the request are added after parameters and
            // headers, so a parameter or header that matches is reported first. The id string must
            // stay equal to Id.
            foreach (var input in requestContext.ProtectContext.GetInputs("cmd-injection-command-backdoors"))
            {
                yield return input;
            }
        }

        /// <summary>
        /// Strips whitespace off of the string.
        /// </summary>
        /// <param name="origCommand">the original command string</param>
        /// <returns>the string with white space stripped</returns>
        private static string StripWhiteSpace(string origCommand)
        {
            if (!string.IsNullOrEmpty(origCommand))
            {
                var sb = new System.Text.StringBuilder(origCommand.Length);
                for (var i = 0; i < origCommand.Length; i++)
                {
                    var c = origCommand[i];
                    if (!char.IsWhiteSpace(c))
                    {
                        sb.Append(c);
                    }
                }

                // When nothing was removed, the original instance is returned instead of a copy.
                return sb.Length == origCommand.Length ? origCommand : sb.ToString();
            }

            return origCommand;
        }

        /// <summary>
        /// Heuristic-ly determine if the command being sent is a shell command.
        /// </summary>
        /// <param name="strippedDownCommand">The command to inspect.  Should be whitespace stripped.</param>
        /// <returns>true if it appears to be a shell command</returns>
        private static bool IsShellCommand(string strippedDownCommand)
        {
            var mod = strippedDownCommand.ToLowerInvariant();
            // The patterns have no spaces because the input is already whitespace-stripped; "sh
            // -c" arrives as "sh-c". Matching is on the lowercased text, so "CMD.EXE /C" also
            // qualifies.
            return mod.StartsWith("/bin/sh-c") ||
                   mod.StartsWith("/bin/bash-c") ||
                   mod.StartsWith("sh-c") ||
                   mod.StartsWith("bash-c") ||
                   mod.StartsWith("powershell-c") ||
                   mod.StartsWith("powershell.exe-c") ||
                   mod.StartsWith("pwsh-c") ||
                   mod.StartsWith("pwsh.exe-c") ||
                   mod.StartsWith("cmd.exe/c") ||
                   mod.StartsWith("cmd/c");
        }
    }
}
