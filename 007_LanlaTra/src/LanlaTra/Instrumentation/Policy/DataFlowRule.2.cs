/*
 * Base for data-flow rules that describe what a hooked method does with its data: which pointers
 * (receiver, parameters, return) are sources, which one is the target, and which tag command and
 * operation apply. The constructor stores these and works out a short event description and two
 * flags up front, so later checks need no scan of the pointers. IsTargetOfType and HasSourceOfType
 * compare the pointers against type names taken from the base rule's SigInfo.
 */
using System;
using System.Linq;
using DalteNo.Configurations.Utilities;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Serialization;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy
{
    public abstract class DataFlowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; }

        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);

        public string AssessTargetDescription => Target?.ToString();

        public SensorEventType AssessEventType { get; }

        public DataPointer[] Sources { get; }

        public DataPointer Target { get; }

        public DataFlow.TagCommand Command { get; }

        public DataFlow.OperationType Operation { get; }

        public StackDenylist StackDenyList { get; }

        public bool HasReturnTarget { get; }

        public bool HasThisObjectSourceOrTarget { get; }

        protected DataFlowRule(string name, CommonRuleDetails ruleDetails, SensorEventType eventType, DataPointer[] sources, DataPointer target, DataFlow.TagCommand command, StackDenylist stackDenyList, DataFlow.OperationType operation = DataFlow.OperationType.None, RuleType ruleType = RuleType.Assessment)
            : base(name, ruleType, ruleDetails)
        {
            // Computed once from the constructor arguments and interned, so rules with the same
            // shape share one string instance.
            AssessEventTypeDescription = GetRuleType(eventType, sources, target).Intern();

            AssessEventType = eventType;

            Sources = sources;

            Target = target; 

            Command = command;

            StackDenyList = stackDenyList;

            Operation = operation;
            // With no target, both flags stay false unless a source below sets the receiver flag.
            if (Target != null) 
            {
                if (Target.Type == DataPointerType.ThisObject)
                {
                    HasThisObjectSourceOrTarget = true;
                }

                HasReturnTarget = Target.Type == DataPointerType.Return;
            }

            // Null sources end the constructor early; the target checks above have already run.
            if (Sources == null)
            {
                return;
            }

            // Any receiver source sets the flag; the loop does not stop at the first match.
            for (var i = 0; i < Sources.Length; i++)
            {
                if (Sources[i].Type != DataPointerType.ThisObject)
                {
                    continue;
                }

                HasThisObjectSourceOrTarget = true;
            }

        }

        /// <summary>
        /// Maps TAG to "TAG", METHOD to "TRIGGER" and PROPAGATION to a code from GetPropagatorType;
        /// other event types get an empty string.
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
        /// Builds a code made of the source kind, then "2", then the target kind. A single receiver
        /// source gives "O", all-parameter sources give "P" (this includes an empty array, since
        /// All is true on no items), and anything else gives "A". The target then adds "R", "P" or
        /// "O". For example, one receiver source with a return target gives "O2R", and two
        /// parameters into a parameter give "P2P". A target of any other type adds nothing, leaving
        /// something like "P2".
        /// </summary>
        private static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            if (sources == null || target == null)
            {
                return string.Empty;
            }

            string propagatorType = "";
            if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject)
            {
                propagatorType += "O";
            }
            else if (sources.All(s => s.Type == DataPointerType.Parameter))
            {
                propagatorType += "P";
            }
            else
            {
                propagatorType += "A";
            }

            propagatorType += "2";
            switch (target.Type)
            {
                case DataPointerType.Return:
                    propagatorType += "R";
                    break;
                case DataPointerType.Parameter:
                    propagatorType += "P";
                    break;
                case DataPointerType.ThisObject:
                    propagatorType += "O";
                    break;
            }
            return propagatorType;
        }


        /// <summary>
        /// Compares the declared type at the target position with the given name: the return type,
        /// the declaring class, or the parameter type at the target's index. A missing SigInfo
        /// makes the return and receiver cases false.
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
                    if (SigInfo?.ReturnType == targetType)
                    {
                        return true;
                    }

                    break;
                }
                case DataPointerType.ThisObject:
                {
                    if (SigInfo?.ClassType == targetType)
                    {
                        return true;
                    }

                    break;
                }
                case DataPointerType.Parameter:
                {
                    // If SigInfo or its parameter types are missing, this yields null, so the
                    // match succeeds only when targetType is also null.
                    string methodVar = SigInfo?.ParameterTypes?[Target.ParameterIndex];
                    return methodVar == targetType;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as any receiver or parameter source has the given declared type;
        /// sources of other kinds, such as a return pointer, are skipped.
        /// </summary>
        public bool HasSourceOfType(string sourceType)
        {
            if (Sources == null)
            {
                return false;
            }

            for (int i = 0; i < Sources.Length; i++)
            {
                DataPointer source = Sources[i];
                DataPointerType pointerType = source.Type;
                if (pointerType == DataPointerType.ThisObject)
                {
                    if (SigInfo?.ClassType == sourceType)
                    {
                        return true;
                    }
                }
                else if (pointerType == DataPointerType.Parameter)
                {
                    string methodVar = SigInfo?.ParameterTypes?[source.ParameterIndex];
                    if (methodVar == sourceType)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
