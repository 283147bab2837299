/*
 * Base for rules that describe how data moves through an instrumented method. It records which
 * pointers (this object, parameters, return value) are sources and which one is the target, along
 * with the tag command, operation and a stack deny list. The constructor passes the shared details
 * to Rule. It then derives a short event-type label and two flags about this-object and return
 * pointers, so later checks need not rescan the arrays. IsTargetOfType and HasSourceOfType compare
 * those pointers against the types in the parsed signature held by the base class.
 */
using System;
using System.Linq;
using DalteNo.Model;
using DalteNo.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using DalteNo.Policy.Rule;
using DalteNo.Configurations.Utilities;

namespace LanlaTra.Instrumentation.Policy
{
    public abstract class DataflowRule : Rule, IAssessRuleInfo
    {

        public string AssessEventTypeDescription { get; }
        public SensorEventType AssessEventType { get; }
        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);

        public string AssessTargetDescription
        {
            get
            {
                var t = Target;
                return t?.ToString();
            }
        }

        public DataPointer[] Sources { get; }
        public DataPointer Target { get; }
        public TagCommand Command { get; }
        public OperationType Operation { get; }
        public StackDenylist StackDenyList { get; }

        // Information calculated from parameters only
        public bool HasReturnTarget { get; } = false;
        public bool HasThisObjectSourceOrTarget { get; } = false;

        /// <summary>
        /// Sources and target are stored as given, with no copy or validation; the description
        /// label and both flags below are computed once from them.
        /// </summary>
        protected DataflowRule(string name, CommonRuleDetails ruleDetails, SensorEventType eventType, DataPointer[] sources, DataPointer target, TagCommand command, StackDenylist stackDenyList, OperationType operation = OperationType.None, RuleType ruleType = RuleType.Assessment)
            : base(name, ruleType, ruleDetails)
        {
            AssessEventTypeDescription = SafeStringIntern.Intern(GetRuleType(eventType, sources, target));
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            Operation = operation;
            StackDenyList = stackDenyList;

            // Process some basic information for optimization
            if (Target != null)
            {
                if (Target.Type == DataPointerType.ThisObject)
                {
                    HasThisObjectSourceOrTarget = true;
                }

                HasReturnTarget = Target.Type == DataPointerType.Return;
            }

            // Test for ThisObject as source
            if (Sources != null)
            {
                // ReSharper disable once ForCanBeConvertedToForeach
                for (var i = 0; i < Sources.Length; i++)
                {
                    // Every element of Sources must be non-null; the loop keeps going after a
                    // match, but the flag only ever turns on.
                    if (Sources[i].Type != DataPointerType.ThisObject)
                    {
                        continue;
                    }
                    else
                    {
                        HasThisObjectSourceOrTarget = true;
                    }
                }
            }
        }

        private static string GetRuleType(SensorEventType eventType, DataPointer[] sources, DataPointer target)
        {
            switch (eventType)
            {
                case SensorEventType.TAG: return "TAG";
                case SensorEventType.METHOD: return "TRIGGER";
                // Only propagation events get a pointer-based label; any event type not listed
                // yields an empty string.
                case SensorEventType.PROPAGATION: return GetPropagatorType(sources, target);
                default: return string.Empty;
            }
        }

        static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            string type;

            if (sources == null || target == null)
            {
                return string.Empty;
            }

            // Labels read source-2-target: a single ThisObject source gives "O", all-Parameter
            // sources give "P", any other mix gives "A". For example, [ThisObject] to Return
            // yields "O2R", [Parameter, Parameter] to ThisObject yields "P2O", and [ThisObject,
            // Parameter] to Parameter yields "A2P".
            if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject)
            {
                type = "O";
            }
            else
            {
                // An empty sources array passes All, so it is labelled "P".
                type = sources.All(s => s.Type == DataPointerType.Parameter) ? "P" : "A";
            }

            type += "2";

            // A target of any other pointer type adds no suffix, leaving a label such as "P2".
            if (target.Type == DataPointerType.Return)
            {
                type += "R";
            }
            else if (target.Type == DataPointerType.ThisObject)
            {
                type += "O";
            }
            else if (target.Type == DataPointerType.Parameter)
            {
                type += "P";
            }

            return type;
        }

        /// <summary>
        /// Compares the declared type at the target's position in the parsed signature: the return
        /// type, the declaring class, or the parameter at Target.ParameterIndex. A null target,
        /// missing SigInfo or other pointer type gives false.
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
                {
                    return SigInfo?.ReturnType == targetType;
                }

                case DataPointerType.ThisObject:
                {
                    return SigInfo?.ClassType == targetType;
                }

                case DataPointerType.Parameter:
                {
                    return SigInfo?.ParameterTypes?[Target.ParameterIndex] == targetType;
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as any ThisObject or Parameter source's declared type equals sourceType;
        /// sources of other pointer types, such as Return, are never matched.
        /// </summary>
        public bool HasSourceOfType(string sourceType)
        {
            if (Sources == null)
            {
                return false;
            }

            for (int i = 0; i < Sources.Length; i++)
            {
                var src = Sources[i];
                switch (src.Type)
                {
                    case DataPointerType.ThisObject:
                    {
                        if (SigInfo?.ClassType == sourceType)
                        {
                            return true;
                        }
                        continue;
                    }

                    case DataPointerType.Parameter:
                    {
                        if (SigInfo?.ParameterTypes?[src.ParameterIndex] == sourceType)
                        {
                            return true;
                        }
                        continue;
                    }
                }
            }

            return false;
        }
    }
}
