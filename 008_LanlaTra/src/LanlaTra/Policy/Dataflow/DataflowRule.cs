using System;
using System.Linq;
using DalteNo.Api;
using DalteNo.Model;
using DalteNo.Policy;
using DalteNo.Reporting;
using DalteNo.Reporting.BaseInformationPointMessage;
using DalteNo.Validation;
using LanlaTra.Policy.Dataflow.Actions;

namespace LanlaTra.Policy.Dataflow
{
    /// <summary>
    /// Base class for both tag and propagate events which are represented in our policy files.
    /// </summary>
    public abstract class DataFlowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; }
        public SensorEventType AssessEventType { get; }
        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);
        public string AssessTargetDescription => Target?.ToString();
        public DataPointer[] Sources { get; }
        public DataPointer Target { get; }
        public TagCommand Command { get; }
        public OperationType Operation { get; }
        public StackDenylist StackDenyList { get; }
        /// <summary>
        /// Return target indicates that the return value is being tagged,
        /// for instance the Linq.Where returns a value which is tagged as
        /// trusted, thus this would have a returnTarget value of "true".
        /// </summary>
        public bool HasReturnTarget { get; }
        public bool HasThisObjectSourceOrTarget { get; }

        /// A dataflow rule is one of the following: Enter into an object, propagate back out of the object,
        /// or "Trigger" and event; Tag and Trigger are currently captured under the type "TAG."
        protected DataFlowRule(
            string name,
            CommonRuleDetails ruleDetails,
            SensorEventType eventType,
            DataPointer[] sources,
            DataPointer target,
            TagCommand command,
            StackDenylist stackDenyList,
            OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            // Computed from the constructor arguments before the properties are set, so it does
            // not depend on assignment order.
            AssessEventTypeDescription = GetRuleType(eventType, sources, target);
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            StackDenyList = stackDenyList;
            Operation = operation;
            // With no target, HasReturnTarget stays false and only the sources can set the 'this'
            // flag.
            if (Target != null)
            {
                /** This object is either the source or the target */
                if (Target.Type == DataPointerType.This)
                {
                    HasThisObjectSourceOrTarget = true;
                }
                /** This is a propagation that returns a value. */
                HasReturnTarget = Target.Type == DataPointerType.Return;
            }

            /** Check sources to find the 'this' object */
            if (Sources != null)
            {
                // No break on a match: the flag only ever goes from false to true, so scanning on
                // is harmless.
                for (var i = 0; i < Sources.Length; i++)
                {
                    if (Sources[i].Type == DataPointerType.This)
                    {
                        HasThisObjectSourceOrTarget = true;
                    }
                }
            }
        }

        /** Different Event Types show up as different types. */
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

        /** Propagator types exist for diagnosis only. */
        private static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            string ruleType = null;

            if (sources == null || target == null)
            {
                return string.Empty;
            }

            /** Sources */
            if (sources.Length == 1 && sources[0].Type == DataPointerType.This)
            {
                ruleType += "O";
            }
            else if (sources.All(s => s.Type == DataPointerType.Parameter))
            {
                ruleType += "P";
            }
            else
            {
                ruleType += "A";
            }

            // A target type other than return, this or parameter leaves the label ending in "2".
            ruleType += "2";

            /** Targets */
            if (target.Type == DataPointerType.Return)
            {
                ruleType += "R";
            }
            else if (target.Type == DataPointerType.This)
            {
                ruleType += "O";
            }
            else if (target.Type == DataPointerType.Parameter)
            {
                ruleType += "P";
            }

            return ruleType;
        }

        /// <summary>
        /// Returns true if this instrumentation matched on the specified type.
        /// </summary>
        /// <param name="targetType"></param>
        /// <returns></returns>
        public bool IsTargetOfType(string targetType)
        {
            if (Target == null)
            {
                return false;
            }

            // Types are compared as exact, case-sensitive strings against the parsed signature; a
            // missing signature compares as null and so never matches a non-null type.
            switch (Target.Type)
            {
                case DataPointerType.Return:
                    return SigInfo?.ReturnType == targetType;
                case DataPointerType.This:
                    return SigInfo?.ClassType == targetType;
                case DataPointerType.Parameter:
                    /** At Instrumentation time, we don't know the type of the parameter */
                    return SigInfo?.ParameterTypes?[Target.ParameterIndex] == targetType;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true if this instrumentation matched on the specified type.
        /// </summary>
        /// <param name="sourceType"></param>
        /// <returns></returns>
        public bool HasSourceOfType(string sourceType)
        {
            // Returns on the first source whose declared type matches; return-type sources are not
            // considered.
            if (Sources == null)
            {
                return false;
            }

            foreach (var source in Sources)
            {
                switch (source.Type)
                {
                    case DataPointerType.This:
                        if (SigInfo?.ClassType == sourceType)
                        {
                            return true;
                        }
                        break;
                    case DataPointerType.Parameter:
                        // As with targets, an out-of-range ParameterIndex throws here.
                        if (SigInfo?.ParameterTypes?[source.ParameterIndex] == sourceType)
                        {
                            return true;
                        }
                        break;
                        /* Other cases with Targets don't apply because assess event is only for sources, not targets */
                }
            }

            return false;
        }
    }
}
