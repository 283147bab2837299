/*
 * Describes an assessment rule in which data moves from source pointers to a target pointer of an
 * instrumented method. The constructor hands the shared settings to Rule and stores the flow data.
 * It also precomputes an interned event-type label and two flags, so callers can test them without
 * scanning the pointers again. The label is "TAG", "TRIGGER", or, for propagation, a code built
 * from the pointer kinds. IsTargetOfType and HasSourceOfType match a type name against SigInfo,
 * the parsed signature inherited from Rule.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.Model;
using System;
using System.Linq;

namespace LanlaTra.Instrumentation.Policy
{
    public abstract class DataflowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; }
        /// <summary>
        /// This is computed on each read rather than stored.
        /// </summary>
        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);
        public string AssessTargetDescription => Target?.ToString();
        public SensorEventType AssessEventType { get; }
        public DataPointer[] Sources { get; }
        public DataPointer Target { get; }
        public Dataflow.TagCommand Command { get; }
        public Dataflow.OperationType Operation { get; }
        public StackDenylist StackDenyList { get; }
        public bool HasReturnTarget { get; }
        public bool HasThisObjectSourceOrTarget { get; }

        /// <summary>
        /// The operation defaults to None and the rule type to Assessment; the shared details are
        /// re-created by Rule's constructor.
        /// </summary>
        protected DataflowRule(
            string name, CommonRuleDetails ruleDetails, SensorEventType eventType,
            DataPointer[] sources, DataPointer target, Dataflow.TagCommand command, StackDenylist stackDenyList,
            Dataflow.OperationType operation = Dataflow.OperationType.None, RuleType ruleType = RuleType.Assessment)
            : base(name, ruleType, ruleDetails)
        {
            AssessEventTypeDescription = SafeStringIntern.Intern(GetRuleType(eventType, sources, target));
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            StackDenyList = stackDenyList;
            Operation = operation;

            // With no target, both flags stay false unless a source is ThisObject below.
            if (Target != null)
            {
                if (Target.Type == DataPointerType.ThisObject)
                {
                    HasThisObjectSourceOrTarget = true;
                }

                HasReturnTarget = (Target.Type == DataPointerType.Return);
            }

            // The loop stops at the first ThisObject source, since one is enough to set the flag.
            if (Sources != null)
            {
                foreach (var dataPointer in Sources)
                {
                    if (dataPointer.Type != DataPointerType.ThisObject)
                    {
                        continue;
                    }

                    HasThisObjectSourceOrTarget = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Event types other than the three handled give an empty label.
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
                    return String.Empty;
            }
        }

        /// <summary>
        /// Builds the source code, then "2", then the target code. One ThisObject source gives "O";
        /// otherwise the code is "P" if every source is a Parameter, else "A". A Return, ThisObject
        /// or Parameter target adds "R", "O" or "P". Example: one ThisObject source with a Return
        /// target gives "O2R"; a ThisObject source plus a parameter flowing into a parameter gives
        /// "A2P". An empty source array gives "P", because All is true for no elements. A target of
        /// any other kind adds nothing, leaving "P2".
        /// </summary>
        private static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            string type;
            if (sources == null || target == null)
            {
                return String.Empty;
            }

            type = "";
            if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject)
            {
                type += "O";
            }
            else
            {
                type += sources.All(s => s.Type == DataPointerType.Parameter) ? "P" : "A";
            }

            type += "2";

            switch (target.Type)
            {
                case DataPointerType.Return:
                    type += "R";
                    break;
                case DataPointerType.ThisObject:
                    type += "O";
                    break;
                case DataPointerType.Parameter:
                    type += "P";
                    break;
            }

            return type;
        }

        /// <summary>
        /// Reads the target's declared type from the signature by pointer kind: the return type,
        /// the declaring class, or the parameter at the target's index. The comparison is exact
        /// string equality.
        /// </summary>
        public bool IsTargetOfType(string targetType)
        {
            if (Target == null)
            {
                return false;
            }

            switch (Target.Type)
            {
                case DataPointerType.Return:
                    if (SigInfo?.ReturnType == targetType)
                    {
                        return true;
                    }

                    break;
                case DataPointerType.ThisObject:
                    if (SigInfo?.ClassType == targetType)
                    {
                        return true;
                    }

                    break;
                case DataPointerType.Parameter:
                    return SigInfo?.ParameterTypes?[Target.ParameterIndex] == targetType;
                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Returns true at the first source whose declared type equals sourceType. ThisObject
        /// sources use the class type and Parameter sources use the parameter at their index;
        /// sources of other pointer kinds never match.
        /// </summary>
        public bool HasSourceOfType(string sourceType)
        {
            if (Sources == null)
            {
                return false;
            }

            for (var i = 0; i < Sources.Length; i++)
            {
                var sourceEntry = Sources[i];
                var sourceEntryType = sourceEntry.Type;
                switch (sourceEntryType)
                {
                    case DataPointerType.ThisObject:
                        if (SigInfo?.ClassType == sourceType)
                        {
                            return true;
                        }

                        break;
                    case DataPointerType.Parameter:
                        var objectType = SigInfo?.ParameterTypes?[sourceEntry.ParameterIndex];
                        if (objectType != sourceType)
                        {
                            continue;
                        }

                        return true;
                }
            }

            return false;
        }
    }
}
