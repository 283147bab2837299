/*
 * Detects untrusted deserialization in two ways: when a deserializer reports a type name, the name
 * is checked against known dangerous type names, and when a command runs, the stack is checked for
 * a frame from a known deserializer method. The mode starts OFF and only Configure changes it, so
 * both hooks do nothing until Configure has set a non-OFF mode. When either hook finds a match on
 * a stack that has no Protect code exclusion, it records a sample through the shared RecordSample.
 * It then throws AttackBlockedException if ProtectHelper reports blocking mode, so the sample is
 * recorded before the throw.
 */
extern alias Common;

using Common.Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Protect.Rules.Deserialization
{
    /// <inheritdoc />
    public partial class UntrustedDeserializationProtectRule : IConfigurableProtectRule
    {
        /// <inheritdoc />
        public string Id => "untrusted-deserialization";

        private readonly IProtectRuleModeEvaluator ruleModeEvaluator;
        private readonly IRequestContext requestContext;
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IExclusionManager exclusionManager;
        private readonly IStackTraceProvider stackTraceProvider;
        private ProtectionMode mode;

        /// <summary>
        /// Constructs an instance of UntrustedDeserializationProtectRule
        /// </summary>
        public UntrustedDeserializationProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            this.requestContext = requestContext;
            this.sampleRecorder = sampleRecorder;
            this.exclusionManager = exclusionManager;
            // OFF is the starting state; until Configure runs, both OnDeserializing and
            // OnCommandExecuted return at their first check.
            this.Mode = ProtectionMode.OFF;
            this.stackTraceProvider = stackTraceProvider;
            this.ruleModeEvaluator = ruleModeEvaluator;
        }

        /// <summary>
        /// <see cref="IProtectRule.Mode"/>
        /// </summary>
        public ProtectionMode Mode
        {
            get => this.mode;
            private set => this.mode = value;
        }

        /// <summary>
        /// <see cref="IConfigurableProtectRule.Configure"/>
        /// </summary>
        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            // The mode comes from this configuration key through the evaluator, which also
            // receives the rule Id.
            this.Mode = this.ruleModeEvaluator.GetMode(config, "protect.rules.untrusted-deserialization.mode", this.Id);
        }

        /// <summary>
        /// <see cref="IProtectRule.OnDeserializing"/>
        /// </summary>
        public void OnDeserializing(string typeName, string deserializerName)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }
            // Type names are checked before anything else, so a name that matches nothing costs no
            // stack trace or exclusion lookup; typeName must be non-null because MaliciousTypes
            // calls Contains on it.
            if (!this.MaliciousTypes(typeName))
            {
                return;
            }
            var stack = this.stackTraceProvider.GenerateProtectStackTrace();
            // A match is reported unless a Protect code exclusion covers this stack; when no code
            // exclusions exist, the per-stack check is skipped.
            if (!this.exclusionManager.HasCodeExclusions(ExclusionMode.Protect) || !this.exclusionManager.IsCodeExclusion(ExclusionMode.Protect, this.Id, stack))
            {
                var isInBlockingMode = ProtectHelper.IsInBlockingMode(this);
                this.RecordSample(typeName, isInBlockingMode, deserializerName, stack);
                if (isInBlockingMode)
                {
                    throw new AttackBlockedException("Untrusted deserialization detected");
                }
            }
        }

        /// <summary>
        /// Blocking gives a Blocked result, and otherwise Exploited; the input is marked as
        /// confirmed and is Effective only when not blocked. The details are serialized to JSON and
        /// wrapped in JRaw, and the sample timestamp reuses the input's Time.
        /// </summary>
        private void RecordSample(string userInputValue, bool isBlocking, string deserializerName, List<ProtectionRuleSampleStackTraceElement> stack, bool isCommand = false)
        {
            var result = isBlocking ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            var input = new UserInputDTM
            {
                Value = userInputValue, Type = UserInputType.BODY, ConfirmedAttack = true, Effective = !isBlocking
            };

            var details = new UntrustedDeserializationDetailsDTM()
            {
                Input = input, Deserializer = deserializerName, IsCommand = isCommand
            };

            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Blocked = result == RuleAttackResult.Blocked,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            this.sampleRecorder.RecordSample(requestContext.Current, this.Id, sample, result, true);
        }

        private bool MaliciousTypes(string typeName)
        {
            // Matching is by substring, not set lookup, so every entry may be tried. For example,
            // "System.Data.DataSet, System.Data" contains "System.Data.DataSet" and returns true.
            foreach (var knownType in maliciousTypes)
            {
                if (typeName.Contains(knownType))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Called when a command is executed. Reports an attack when the command was started
        /// from within one of the known deserializers on the stack.
        /// </summary>
        /// <param name="fileName">The executed file name.</param>
        /// <param name="arguments">The command arguments.</param>
        /// <param name="stack">The stack trace at the point of execution.</param>
        public void OnCommandExecuted(string fileName, string arguments, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }

            // exclusions
            if (this.exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                this.exclusionManager.IsCodeExclusion(ExclusionMode.Protect, this.Id, stack))
            {
                return;
            }

            // Unlike OnDeserializing, the stack is supplied by the caller, so exclusions are
            // checked before the stack is scanned.
            if (!this.CheckForMaliciousCommand(stack, out var deserializerName))
            {
                return;
            }

            var isInBlockingMode = ProtectHelper.IsInBlockingMode(this);
            // The file name and arguments are joined with exactly one space: "cmd.exe" and "-v"
            // give "cmd.exe -v", while " -v" is appended as is, giving "cmd.exe -v".
            var space = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            var userInputValue = fileName + space + arguments;
            this.RecordSample(
                userInputValue,
                isInBlockingMode,
                deserializerName,
                stack,
                isCommand: true);

            if (isInBlockingMode)
            {
                throw new AttackBlockedException("Untrusted deserialization detected");
            }
        }

        /// <summary>
        /// Frames are scanned in list order, and the first frame whose class and method both equal
        /// an entry wins, using exact case-sensitive comparison. Only the class is returned as the
        /// deserializer name, which stays null when nothing matches.
        /// </summary>
        private bool CheckForMaliciousCommand(List<ProtectionRuleSampleStackTraceElement> stack, out string deserializerName)
        {
            deserializerName = null;

            foreach (var stackItem in stack)
            {
                foreach (var cmd in maliciousCommands)
                {
                    if (stackItem.DeclaringClass != cmd.@class || stackItem.MethodName != cmd.method)
                    {
                        continue;
                    }

                    deserializerName = cmd.@class;
                    return true;
                }
            }

            return false;
        }
    }
}
