/*
 * Describes an assessment rule that tracks how data moves from one or more source pointers to a
 * target pointer for a sensor event, along with a tag command and an operation. The constructor
 * builds a short event-type label from the event type and the pointers, and precomputes flags for
 * a return target and for any use of the object itself. The type-check methods compare the
 * pointers' positions with the types in the inherited SigInfo, matching this-pointers to
 * ClassType, return pointers to ReturnType and parameter pointers to the entry at their
 * ParameterIndex.
 */
using System.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace DalteNo.Policy
{
    public class DataFlowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; private set; }

        public SensorEventType AssessEventType { get; private set; }

        public DataPointer[] Sources { get; private set; }

        public DataPointer Target { get; private set; }

        public TagCommand Command { get; private set; }

        public OperationType Operation { get; private set; }

        public bool HasReturnTarget { get; private set; }

        public bool HasThisObjectSourceOrTarget { get; private set; }

        public string AssessSourceDescription
        {
            get { return DataPointer.GetSourcesAsString(Sources); }
        }

        public string AssessTargetDescription
        {
            get { return Target.ToString(); }
        }

        public DataFlowRule(string name, CommonRuleDetails ruleDetails, SensorEventType eventType, DataPointer[] sources, DataPointer target, TagCommand command, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            // The label is built from the constructor arguments, not the properties: TAG gives
            // "TAG", METHOD gives "TRIGGER", PROPAGATION gives a compact source-to-target code,
            // and any other event type gives an empty string.
            AssessEventTypeDescription = GetEventTypeString(eventType, sources, target);
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            Operation = operation;

            // With a null Target, HasReturnTarget stays false, and only the sources can set
            // HasThisObjectSourceOrTarget.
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
                // The flag is only ever set and never cleared, so a single This source is enough,
                // even if an earlier check already set it from the target.
                foreach (var source in Sources)
                {
                    if (source.Type == DataPointerType.This)
                    {
                        HasThisObjectSourceOrTarget = true;
                    }
                }
            }
        }

        private static string GetEventTypeString(SensorEventType type, DataPointer[] sources, DataPointer target)
        {
            switch (type)
            {
                case SensorEventType.TAG:
                    return "TAG";

                case SensorEventType.METHOD:
                    return "TRIGGER";

                case SensorEventType.PROPAGATION:
                    return ConvertSourceTargetToAssessString(sources, target);
            }

            return string.Empty;
        }

        /// <summary>
        /// Convert a source and target locations into a string.
        /// </summary>
        private static string ConvertSourceTargetToAssessString(DataPointer[] sources, DataPointer target)
        {
            if (sources != null && target != null)
            {
                var result = "";

                // The code is a source letter, then "2", then a target letter. A single This
                // source into a Return target gives "O2R", and two Parameter sources into This
                // give "P2O". A mix such as This plus Parameter gives "A2…". An empty sources
                // array passes All and yields "P". A target of any other type adds no letter, so
                // the result can be just "P2".
                if (sources.Length == 1 && sources[0].Type == DataPointerType.This)
                {
                    result += "O";
                }
                else if (sources.All(@in => @in.Type == DataPointerType.Parameter))
                {
                    result += "P";
                }
                else
                {
                    result += "A";
                }

                result += "2";

                if (target.Type == DataPointerType.Return)
                {
                    result += "R";
                }
                else if (target.Type == DataPointerType.This)
                {
                    result += "O";
                }
                else if (target.Type == DataPointerType.Parameter)
                {
                    result += "P";
                }

                return result;
            }

            return string.Empty;
        }

        /// <summary>
        /// Only the branch that matches Target.Type can be true, because each term is guarded by
        /// its own type check. The parameter array is indexed only for Parameter targets, so
        /// ParameterIndex must lie within SigInfo.ParameterTypes.
        /// </summary>
        public bool IsTargetOfType(string targetType)
        {
            if (Target != null)
            {
                var dptHasTargetType = Target.Type == DataPointerType.This && SigInfo.ClassType == targetType;
                dptHasTargetType |= Target.Type == DataPointerType.Return && SigInfo.ReturnType == targetType;
                dptHasTargetType |= Target.Type == DataPointerType.Parameter &&
                            SigInfo.ParameterTypes[Target.ParameterIndex] == targetType;

                return dptHasTargetType;
            }
            return false;
        }

        /// <summary>
        /// Return sources are never matched. The first This or Parameter source whose signature
        /// type equals sourceType returns true, and parameter sources must have an index within
        /// SigInfo.ParameterTypes.
        /// </summary>
        public bool HasSourceOfType(string sourceType)
        {
            if (Sources != null)
            {
                foreach (var source in Sources)
                {
                    if (source.Type == DataPointerType.This && SigInfo.ClassType == sourceType)
                    {
                        return true;
                    }
                    if (source.Type == DataPointerType.Parameter && 
                        SigInfo.ParameterTypes[source.ParameterIndex] == sourceType)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
