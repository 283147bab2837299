/*
 * Base for data-flow rules, which record where a hooked method reads tainted data from and where
 * it writes it to. The constructor stores the source pointers, the target pointer, the tag command
 * and the stack denylist. It also precomputes whether the target is the return value, whether this
 * is involved, and a short event-type label such as "P2R". IsTargetOfType and HasSourceOfType
 * compare those pointers with the types in the signature parsed by the base Rule. The signature
 * and its settings reach Rule through CommonRuleDetails.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.Model;
using DalteNo.Policy;
using System;
using System.Linq;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Represents the data flow arguments specified by a -Trigger or -Propagator
    /// </summary>
    public abstract class DataflowRule : Rule, IAssessRuleInfo
    {
        /// <inheritdoc />
        public string AssessEventTypeDescription { get; }

        /// <inheritdoc />
        public SensorEventType AssessEventType { get; }

        public DataPointer[] Sources { get; }

        public DataPointer Target { get; }

        public TagCommand Command { get; }

        public OperationType Operation { get; }

        public StackDenylist StackDenyList { get; }

        /// <inheritdoc />
        public bool HasReturnTarget { get; }

        /// <inheritdoc />
        public bool HasThisObjectSourceOrTarget { get; }

        /// <inheritdoc />
        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);

        /// <inheritdoc />
        public string AssessTargetDescription
        {
            get { return Target?.ToString(); }
        }

        protected DataflowRule(
            string name,
            CommonRuleDetails ruleDetails,
            SensorEventType eventType,
            DataPointer[] sources,
            DataPointer target,
            TagCommand command,
            StackDenylist stackDenyList,
            OperationType operation = OperationType.None,
            RuleType ruleType = RuleType.Assessment
        ) : base(name, ruleType, ruleDetails)
        {
            // The label depends only on the arguments, so it is computed before any property is
            // set.
            AssessEventTypeDescription = SafeStringIntern.Intern(GetRuleType(eventType, sources, target));
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            StackDenyList = stackDenyList;
            Operation = operation;
            // With a null target, both flags stay false unless a This source sets
            // HasThisObjectSourceOrTarget below.
            if (Target != null)
            {
                if (Target.Type == DataPointerType.This)
                {
                    HasThisObjectSourceOrTarget = true;
                }

                HasReturnTarget = Target.Type == DataPointerType.Return;
            }
            if (Sources != null)
            {
                // Stops at the first This source; finding one is enough to set the flag.
                for (var i = 0; i < Sources.Length; i++)
                {
                    var sourceType = Sources[i].Type;

                    if (sourceType == DataPointerType.This)
                    {
                        HasThisObjectSourceOrTarget = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the event type to a label; PROPAGATION builds a code from the pointer kinds, and
        /// any other type gives an empty string.
        /// </summary>
        private static string GetRuleType(SensorEventType eventType, DataPointer[] sources, DataPointer target)
        {
            switch (eventType)
            {
                case SensorEventType.TAG:
                    return "TAG";
                case SensorEventType.METHOD:
                    return "TRIGGER";
                case SensorEventType.PROPAGATION:
                    return GetPropagatorType(sources, target);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds source letter, "2", target letter: two Parameter sources with a Return target
        /// give "P2R"; a single This source with a Parameter target gives "O2P"; sources [This,
        /// Parameter] give "A2…".
        /// </summary>
        private static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            if (sources == null || target == null)
            {
                return string.Empty;
            }
            string result = "";
            // Only a lone This source gives "O"; This mixed with other sources falls through to
            // "A".
            if (sources.Length == 1 && sources[0].Type == DataPointerType.This)
            {
                result += "O";
            }
            else if (sources.All(s => s.Type == DataPointerType.Parameter))
            {
                result += "P";
            }
            else
            {
                result += "A";
            }
            result += "2";
            switch (target.Type)
            {
                case DataPointerType.Return:
                    result += "R";
                    break;
                case DataPointerType.This:
                    result += "O";
                    break;
                // Only Parameter adds a letter here; any other target kind leaves the label ending
                // in "2", as in "P2".
                default:
                    if (target.Type == DataPointerType.Parameter)
                    {
                        result += "P";
                    }
                    break;
            }
            return result;
        }

        /// <inheritdoc />
        public bool IsTargetOfType(string targetType)
        {
            if (Target == null)
            {
                return false;
            }
            switch (Target.Type)
            {
                case DataPointerType.Return:
                    // Uses ordinal string equality; a null SigInfo yields null, which matches only
                    // a null targetType.
                    return SigInfo?.ReturnType == targetType;
                case DataPointerType.This:
                    return SigInfo?.ClassType == targetType;
                case DataPointerType.Parameter:
                    // ParameterIndex is used directly as a position in the signature's parameter
                    // type list.
                    return SigInfo?.ParameterTypes?[Target.ParameterIndex] == targetType;

            }
            return false;
        }

        /// <inheritdoc />
        public bool HasSourceOfType(string sourceType)
        {
            if (Sources == null)
            {
                return false;
            }
            // Returns true on the first source whose type matches; sources that are neither This
            // nor Parameter are never compared.
            for (var i = 0; i < Sources.Length; i++)
            {
                var source = Sources[i];
                var currentSourceType = source.Type;
                if (currentSourceType == DataPointerType.This)
                {
                    if (SigInfo?.ClassType == sourceType)
                    {
                        return true;
                    }
                }
                else
                {
                    if (currentSourceType == DataPointerType.Parameter)
                    {
                        if (SigInfo?.ParameterTypes?[source.ParameterIndex] == sourceType)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }
}
