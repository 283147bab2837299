/*
 * Base for assessment rules that describe how data moves through an instrumented method: which
 * pointers (this object, parameters, return) are read as sources and which one is written as the
 * target. The constructor stores these and derives a short type label from the event kind. It also
 * precomputes flags that tell whether the target is the return value and whether this object is
 * involved on either side. IsTargetOfType and HasSourceOfType then match the pointers against the
 * type names recorded in the parsed method signature.
 */
using System.Linq;
using DalteNo.Model;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Policy
{
    public abstract class DataFlowRule : Rule, IAssessRuleInfo
    {
        public string AssessEventTypeDescription { get; }
        public SensorEventType AssessEventType { get; }
        public DataPointer[] Sources { get; }
        public DataPointer Target { get; }
        public TagCommand Command { get; }
        public OperationType Operation { get; }
        public StackDenylist StackDenyList { get; }
        public bool HasReturnTarget { get; }
        /// <summary>
        /// Either the target or the sources Is this Pointer.
        /// </summary>
        public bool HasThisObjectSourceOrTarget { get; }
        public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);
        public string AssessTargetDescription => Target.ToString();

        protected DataFlowRule(string name,
                               CommonRuleDetails ruleDetails,
                               SensorEventType eventType,
                               DataPointer[] sources,
                               DataPointer target,
                               TagCommand command,
                               StackDenylist stackDenyList,
                               OperationType operation=OperationType.None)
            :base(name, RuleType.Assessment, ruleDetails)
        {
            AssessEventTypeDescription = GetRuleType(eventType, sources, target);
            AssessEventType = eventType;
            Sources = sources;
            Target = target;
            Command = command;
            StackDenyList = stackDenyList;
            Operation = operation;

            // A null target leaves both flags false; a this-object source can still set
            // HasThisObjectSourceOrTarget in the loop below.
            if (Target != null)
            {
                HasThisObjectSourceOrTarget = Target.Type == DataPointerType.ThisObject;
                HasReturnTarget = Target.Type == DataPointerType.Return;
            }

            if (Sources != null)
            {
                foreach (var source in Sources)
                {
                    if (source.Type == DataPointerType.ThisObject)
                    {
                        HasThisObjectSourceOrTarget=true;
                    }
                }
            }
        }

        private static string GetRuleType(SensorEventType eventType, DataPointer[] sources, DataPointer target)
        {
            switch (eventType)
            {
                case SensorEventType.Trust:
                    return "TAG";
                case SensorEventType.Suspicious:
                    return "TRIGGER";
                case SensorEventType.Propagate:
                    return GetPropagatorType(sources, target);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Builds a code of the form source letter, 2, target letter. Sources [Parameter,
        /// Parameter] with a Return target give P2R, and a single ThisObject source writing to a
        /// parameter gives O2P. Mixed sources give A. An empty sources array passes All and gives
        /// P, and a target of any other pointer type adds no letter, leaving for example P2.
        /// </summary>
        private static string GetPropagatorType(DataPointer[] sources, DataPointer target)
        {
            if (sources != null && target != null)
            {
                string name = "";
                if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject)
                {
                    name += "O";
                }
                else if (sources.All(s => s.Type == DataPointerType.Parameter))
                {
                    name += "P";
                }
                else
                {
                    name += "A";
                }
                name += "2";
                if (target.Type == DataPointerType.Return)
                {
                    name += "R";
                }
                else if (target.Type == DataPointerType.ThisObject)
                {
                    name += "O";
                }
                else if (target.Type == DataPointerType.Parameter)
                {
                    name += "P";
                }
                return name;
            }
            // Either input being null gives an empty label.
            return string.Empty;
        }

        public bool IsTargetOfType(string targetType)
        {
            if (Target == null)
            {
                return false;
            }
            
            // Each pointer kind is checked against its own part of the signature: the return type,
            // the declaring class type, or the parameter type at the pointer's index. The
            // comparison is an exact, case-sensitive string match.
            if (Target.Type == DataPointerType.Return)
            {
                if (SigInfo.ReturnType == targetType)
                {
                    return true;
                }
            }
            else if (Target.Type== DataPointerType.ThisObject)
            {

                if (SigInfo.ClassType == targetType)
                {
                    return true;
                }
            }
            else if (Target.Type == DataPointerType.Parameter)
            {
                // The index is used directly, so it must fall within ParameterTypes.
                if (SigInfo.ParameterTypes[Target.ParameterIndex] == targetType)
                {
                    return true;
                }
            }
            return false;
        }

        public bool HasSourceOfType(string sourceType)
        {
            // Sources must be non-null here. The method returns on the first matching source, and
            // sources that are neither this object nor a parameter, such as a return pointer,
            // never match.
            for (int i = 0; i < this.Sources.Length; i++)
            {
                var src = this.Sources[i];

                switch (src.Type)
                {
                    case DataPointerType.ThisObject:
                        if (this.SigInfo.ClassType == sourceType)
                        {
                            return true;
                        }

                        break;
                    case DataPointerType.Parameter:
                        if (this.SigInfo.ParameterTypes[src.ParameterIndex] == sourceType)
                        {
                            return true;
                        }

                        break;
                }
            }

            return false;
        }
    }
}
