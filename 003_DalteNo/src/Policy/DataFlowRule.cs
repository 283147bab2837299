/*
 * Describes an assessment rule that tags, triggers on or propagates data between a method's
 * sources and a target. The constructor stores the pointers, precomputes a short label for the
 * event kind, and records whether the target is the return value and whether any pointer refers to
 * the current object. The two type checks compare the target or the sources with the signature
 * types in SigInfo, picking a parameter's type by the pointer's ParameterIndex.
 */
using DalteNo.Policy.Dataflow;
using System;
using System.Linq;

namespace DalteNo.Policy
{
    public class DataFlowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; private set; }
        public SensorEventType AssessEventType { get; private set; }

        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);

        public string AssessTargetDescription => Target.ToString();

        public DataPointer[] Sources { get; private set; }
        public DataPointer Target { get; private set; }
        public TagCommand Command { get; private set; }
        public OperationType Operation { get; private set; }

        public bool HasReturnTarget { get; private set; }

        public bool HasThisObjectSourceOrTarget { get; private set; }

        public DataFlowRule(
            string name,
            CommonRuleDetails ruleDetails,
            SensorEventType eventType,
            DataPointer[] sources,
            DataPointer target,
            TagCommand command,
            OperationType operation = OperationType.None)
                : base(name, RuleType.Assessment, ruleDetails)
        {
            // The label is computed from the constructor arguments: TAG gives "TAG", METHOD gives
            // "TRIGGER", PROPAGATION gives a code built by GetPropagatorType, and any other event
            // type gives an empty string.
            AssessEventTypeDescription = GetRuleType(eventType, sources, target);
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            Operation = operation;

            // Both flags start false, so a null target leaves them false unless a source sets the
            // this-object flag below.
            if (Target != null)
            {
                if (Target.Type == DataPointerType.ThisObject)
                    HasThisObjectSourceOrTarget = true;

                HasReturnTarget = Target.Type == DataPointerType.Return;
            }

            if (Sources != null)
            {
                // Any ThisObject source sets the flag, and nothing here clears it, so a ThisObject
                // target found above stays counted.
                foreach (var source in Sources)
                {
                    if (source.Type == DataPointerType.ThisObject)
                        HasThisObjectSourceOrTarget = true;
                }
            }
        }

        static string GetRuleType(SensorEventType eventType, DataPointer[] sources, DataPointer target)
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
        /// Builds a "&lt;from&gt;2&lt;to&gt;" code. For example, a single ThisObject source with a
        /// Return target gives "O2R", and two Parameter sources with a ThisObject target give
        /// "P2O". A null sources array or null target gives an empty string.
        /// </summary>
        static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            if (sources != null && target != null)
            {
                string propagator = "";

                // An empty sources array reaches the All check, which is true for no elements, so
                // it yields "P". Mixed sources, or several sources that include ThisObject, yield
                // "A".
                if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject)
                    propagator += "O";
                else if (sources.All(s => s.Type == DataPointerType.Parameter))
                    propagator += "P";
                else
                    propagator += "A";

                propagator += "2";

                // A target of any other pointer type adds no letter, leaving a code such as "A2".
                if (target.Type == DataPointerType.Return)
                    propagator += "R";
                else if (target.Type == DataPointerType.ThisObject)
                    propagator += "O";
                else if (target.Type == DataPointerType.Parameter)
                    propagator += "P";

                return propagator;
            }

            return String.Empty;
        }

        /// <summary>
        /// True only when the target's kind matches the signature type of that kind: the return
        /// type, the class type, or the parameter type at the target's index.
        /// </summary>
        public bool IsTargetOfType(string targetType)
        {
            if (Target == null)
                return false;

            if (Target.Type == DataPointerType.Return && SigInfo.ReturnType == targetType)
                return true;

            if (Target.Type == DataPointerType.ThisObject && SigInfo.ClassType == targetType)
                return true;

            if (Target.Type == DataPointerType.Parameter && SigInfo.ParameterTypes[Target.ParameterIndex] == targetType)
                return true;

            return false;
        }

        public bool HasSourceOfType(string sourceType)
        {
            for (int i = 0; i < Sources.Length; i++)
            {
                var source = Sources[i];

                // Only ThisObject and Parameter sources are compared; other pointer kinds are
                // skipped, and the first match returns true.
                switch (source.Type)
                {
                    // capture source types that would describe the tag source
                    case DataPointerType.ThisObject:
                        if (SigInfo.ClassType == sourceType)
                            return true;
                        break;

                    case DataPointerType.Parameter:
                        if (SigInfo.ParameterTypes[source.ParameterIndex] == sourceType)
                            return true;
                        break;
                }
            }

            return false;
        }
    }
}
