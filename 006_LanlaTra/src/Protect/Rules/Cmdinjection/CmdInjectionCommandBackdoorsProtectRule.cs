/*
 * Detects command-injection backdoors when a process is about to run. OnCommandExecuted rebuilds
 * the command line, strips its whitespace, and checks it against request inputs: parameter names
 * and values, header values, and the inputs the ProtectContext holds under this rule's id. An
 * input matches if it starts the command, or if it ends a command that is a shell "-c" or cmd "/c"
 * call. EvaluateInput flags qualifying inputs of the types AppliesToInputType accepts as worth
 * watching. Configure must set a mode first. A match is recorded as a sample, and in blocking mode
 * it is also thrown as AttackBlockedException.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;
using NLog;
using CommandInjectionDetailsDTM = DalteNo.TeamServerMessages.Details.CmdInjectionDetailsDTM;

namespace LanlaTra.Protect.Rules.Cmdinjection
{
    public class CmdInjectionCommandBackdoorsProtectRule : IInputTracingProtectRule, IConfigurableProtectRule
    {
        public string Id { get => "cmd-injection-command-backdoors"; }
        public int DefiniteAttackThreshold { get; }
        public int WorthWatchingThreshold { get; }
        public ProtectionMode Mode { get; private set; }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public CmdInjectionCommandBackdoorsProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Until Configure runs, OnCommandExecuted returns at its first check, so the rule
            // inspects nothing.
            Mode = ProtectionMode.NOT_CONFIGURED;
        }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(
                config,
                "protect.rules.cmd-injection-command-backdoors.mode",
                Id,
                null,
                appSettings);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
        }

        /// <summary>
        /// The checks run from cheapest to costliest: mode, empty input, request context, code
        /// exclusions, URL exclusion. Only then does it build and match the command.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.NOT_CONFIGURED)
            {
                return;
            }

            if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments))
            {
                // This is pretty much only possible with a DI (like unit) test since not even
                // the runtime allows an empty filename. Even forked processes pass a "sh"
                // or "cmd" so that when "/c" or "-c" are passed the shell knows a command has 
                // been issued otherwise there's no cmd line to parse.
                return;
            }
            
            var requestContext = _requestContext.Current;

            // EnumerateBackdoorSources reads ProtectContext without a null check, so this guard is
            // what keeps that call from failing.
            if (requestContext?.ProtectContext == null)
            {
                // No child threads with request context - for now
                return;
            }

            // HasCodeExclusions is asked first, so the stack is compared only when some code
            // exclusion exists.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                Logging.LogVerbose(() => $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting {Id} rule due to Code exclusion");
                return;
            }

            if (_exclusionManager.IsDisabledByUrl(
                ExclusionMode.Protect, 
                Id, 
                requestContext.Uri))
            {
                Logging.LogVerbose(() => $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(OnCommandExecuted)}: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion");
                return;
            }

            Logging.LogVerbose(() => $"{nameof(CmdInjectionCommandBackdoorsProtectRule)}.{nameof(OnCommandExecuted)}: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

            // For example, fileName "/bin/sh" and arguments "-c whoami" give "/bin/sh -c whoami".
            // Arguments " -c whoami" get no extra space. Matching strips whitespace anyway, so the
            // separator only shapes the reported Command text and its StartIndex.
            var fullCommand = fileName;

            if (!string.IsNullOrEmpty(arguments))
            {
                var formatter = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
                fullCommand += formatter + arguments;
            }

            // Computed once, so the sample's Blocked flag, each input's Effective flag, the
            // recorded result and the throw all agree.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            var sample = FindInjections(fullCommand, requestContext, stack, shouldBlock);
            if (sample != null)
            {
                RuleAttackResult result = shouldBlock ? RuleAttackResult.EXPLOITED : RuleAttackResult.SUSPICIOUS;
                // The sample is recorded before the throw, so a blocked attack is still reported.
                _sampleRecorder.RecordSample(requestContext, Id, sample, result, true);

                if (shouldBlock)
                {
                    throw new AttackBlockedException("Command injection backdoor detected");
                }
            }
        }

        /// <summary>
        /// Returns a sample for the first source that matches, in the order parameters, headers,
        /// then stored inputs. It returns null when nothing matches. Example: "/bin/sh -c whoami"
        /// normalizes to "/bin/sh-cwhoami". A parameter "whoami" does not start it, but the command
        /// is chained and ends with it, so it matches. A parameter "/bin/sh -c whoami" matches as a
        /// prefix.
        /// </summary>
        public static ProtectRuleSampleDTM FindInjections(
            string fullCommand,
            RequestContext requestContext, 
            List<ProtectionRuleSampleStackTraceElement> stack,
            bool shouldBlock)
        {
            var normalizedCommand = NormalizeCommand(fullCommand);

            if (string.IsNullOrEmpty(normalizedCommand))
            {
                return null;
            }

            var commandIsChained = IsCommandChained(normalizedCommand);

            foreach (var inputSource in EnumerateBackdoorSources(requestContext))
            {
                var normalizedInput = NormalizeCommand(inputSource.Value);

                // An input that is all whitespace passes the length filters but normalizes to "".
                // StartsWith("") is true for every command, so such inputs must be skipped here.
                if (string.IsNullOrEmpty(normalizedInput))
                {
                    continue;
                }
                
                var contained = normalizedCommand.StartsWith(normalizedInput, StringComparison.OrdinalIgnoreCase);
                // The suffix test applies only to chained commands. An input that merely ends a
                // plain command, like "/usr/bin/whoami" ending in "whoami", is not reported.
                var chained = commandIsChained && normalizedCommand.EndsWith(normalizedInput, StringComparison.OrdinalIgnoreCase);

                if (contained || chained)
                {
                    // These flags are set on the matched input before the report is built. Time
                    // also becomes the sample's timestamp.
                    inputSource.Applicable = true;
                    inputSource.ConfirmedAttack = true;
                    inputSource.Effective = !shouldBlock;
                    inputSource.Time = System.DateTime.UtcNow;

                    return BuildReport(fullCommand, inputSource, shouldBlock, stack);
                }
            }

            return null;
        }

        /// <summary>
        /// One shared instance is returned for every input that qualifies.
        /// </summary>
        private static readonly InputEvaluation _worthWatchingEvaluation =
            new InputEvaluation(EvaluationResult.WORTH_WATCHING);

        /// <summary>
        /// Limits how many inputs may already be stored under this rule's id before EvaluateInput
        /// stops flagging new ones.
        /// </summary>
        private const int _maxBodyItemsToAnalyze = 200;

        public bool AppliesToInputType(UserInputType inputType)
        {
            switch (inputType)
            {
                case UserInputType.UNKNOWN:
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.JSON_VALUE:
                case UserInputType.GRAPHQL:
                case UserInputType.GRAPHQL_ALIAS:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns WORTH_WATCHING only with a live protect context, a value longer than 2
        /// characters, and at most 200 inputs already stored under Id. Otherwise it returns null.
        /// Example: with 200 stored the input is still flagged, since the test is &lt;=. With 201
        /// it is not.
        /// </summary>
        public InputEvaluation EvaluateInput(
            UserInputType inputType,
            string inputName,
            string value,
            InputTraits traits)
        {
            var request = _requestContext.Current?.ProtectContext;

            if (request != null &&
                value.Length > 2 &&
                request.GetInputs(Id).Count <= _maxBodyItemsToAnalyze)
            {
                return _worthWatchingEvaluation;
            }

            return null;
        }

        /// <summary>
        /// The match was found on whitespace-free strings, so the raw input may not occur verbatim
        /// in the raw command. For example, input "whoami " inside "/bin/sh -c whoami" is not
        /// found, and StartIndex then falls back to 0. EndIndex is always the command's last
        /// character.
        /// </summary>
        private static ProtectRuleSampleDTM BuildReport(
            string fullCommand,
            UserInputDTM inputSource,
            bool shouldBlock,
            List<ProtectionRuleSampleStackTraceElement> stack)
        {
            var idx = fullCommand.IndexOf(inputSource.Value, StringComparison.OrdinalIgnoreCase);
            var details = new JRaw(JsonUtil.SerializeObject(new CommandInjectionDetailsDTM
            {
                Command = fullCommand,
                StartIndex = idx >= 0 ? idx : 0,
                EndIndex = fullCommand.Length - 1,
                Input = inputSource
            }));

            return new ProtectRuleSampleDTM
            {
                Details = details,
                Blocked = shouldBlock,
                Stack = stack,
                Input = inputSource,
                Timestamp = new ProtectRuleSampleTimestamp(inputSource.Time)
            };
        }

        /// <summary>
        /// Sources are yielded lazily, so once FindInjections returns on a match, the later sources
        /// are never built.
        /// </summary>
        private static IEnumerable<UserInputDTM> EnumerateBackdoorSources(RequestContext requestContext)
        {
            // Forward references to input that has potentially not reached
            // the backdoor protect rule yet will not be found because body is
            // parsed later in the request flow.

            foreach (var parameter in requestContext.Parameters)
            {
                // Names and values of 2 characters or fewer are skipped, so short tokens such as
                // "ls" or "id" never count as a match.
                if (parameter.Key.Length > 2)
                {
                    yield return new UserInputDTM
                    {
                        Name = parameter.Key,
                        Value = parameter.Key,
                        Type = UserInputType.PARAMETER_NAME
                    };
                }

                foreach (var value in parameter.Value)
                {
                    if (value.Length > 2)
                    {
                        yield return new UserInputDTM
                        {
                            Name = parameter.Key,
                            Value = value,
                            Type = UserInputType.PARAMETER_VALUE
                        };
                    }
                }
            }

            // For headers only the values are candidates, not the names.
            foreach (var header in requestContext.Headers)
            {
                foreach (var value in header.Value)
                {
                    if (value.Length > 2)
                    {
                        yield return new UserInputDTM
                        {
                            Name = header.Key,
                            Value = value,
                            Type = UserInputType.HEADER
                        };
                    }
                }
            }

            // The id is written out because this method is static and cannot read the instance Id.
            // It equals Id, so these are the inputs EvaluateInput counts.
            foreach (var inputSource in requestContext.ProtectContext.GetInputs("cmd-injection-command-backdoors"))
            {
                yield return inputSource;
            }
        }

        /// <summary>
        /// Remove all whitespace from the string.
        /// </summary>
        private static string NormalizeCommand(string s)
        {
            // null and "" are returned as they are. Both callers treat either as having nothing to
            // match.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            // Removing whitespace to be sure that simple tricks like
            // /bin/sh -c whoami
            // powershell -c whoami
            // /bin/sh  -c whoami
            // powershell  -c 'whoami'
            // are detected.
            // It doesn't affect the detection of blind attacks (command in body),
            // e.g. '\npowershell -c whoami\n'
            var sb = new System.Text.StringBuilder(s.Length);

            // char.IsWhiteSpace also drops tabs, newlines and other Unicode spaces, not only the
            // space character.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }

            // Equal lengths mean no character was dropped, so the original string is returned.
            if (sb.Length == s.Length)
            {
                // No whitespace found, avoid unnecessary string allocation
                return s;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Expects a normalized command, so "/bin/sh -c" arrives as "/bin/sh-c". Lowercasing lets
        /// "PowerShell -C" match. Example: "cmd.exe /c dir" becomes "cmd.exe/cdir", which starts
        /// with "cmd.exe/c", so the result is true.
        /// </summary>
        private static bool IsCommandChained(string normalizedCommand)
        {
            var c = normalizedCommand.ToLowerInvariant();

            return
                c.StartsWith("/bin/sh-c") ||
                c.StartsWith("/bin/bash-c") ||
                c.StartsWith("sh-c") ||
                c.StartsWith("bash-c") ||
                c.StartsWith("powershell-c") ||
                c.StartsWith("powershell.exe-c") ||
                c.StartsWith("pwsh-c") ||
                c.StartsWith("pwsh.exe-c") ||
                c.StartsWith("cmd.exe/c") ||
                c.StartsWith("cmd/c");
        }
    }
}
