using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Sensors.ActionMap
{
    public static class RuleActionMapUtil
    {
        /// <summary>
        /// Cached delegates, so Object and Return pointers share one instance each and nothing is
        /// allocated per rule.
        /// </summary>
        private static readonly SelectTargetDelegate SelectThisObject =
            (ref DataFlowContext context) => context.ThisObject;

        private static readonly SelectTargetDelegate SelectReturnObject =
            (ref DataFlowContext context) => context.ReturnObject;

        /// <summary>
        /// This function builds a function that accepts a reference to the data flow context
        /// object, and returns the Object that the first parameter from that function points to.
        /// Because different data pointers, for different rules, get their target objects
        /// from different locations - e.g. return object is in Context.ReturnObject, while
        /// Parameters can be in Context.Parameters[0..Length] and also Context.ThisObject
        /// is often a parameter but is stored separately - each plug in can choose one of
        /// these targets, depending on the policy.
        /// </summary>
        /// <param name="targetPointer"></param>
        /// <returns></returns>
        public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer)
        {
            switch (targetPointer.Type)
            {
                case DataPointerType.Object:
                    return SelectThisObject;
                case DataPointerType.Return:
                    return SelectReturnObject;
                //the parameter type accepts a parameterIndex on the data pointer
                //which indicates which parameter to propagate.
                case DataPointerType.Parameter:
                    // An index past the end of ParamArray gives null instead of throwing. For
                    // example, index 2 with two parameters gives null.
                    return (ref DataFlowContext context) =>
                        targetPointer.ParameterIndex >= context.ParamArray.Length
                            ? null
                            : context.ParamArray[targetPointer.ParameterIndex];
            }

            // Pointer types not handled above always select null.
            return (ref DataFlowContext context) => null;
        }
    }
}
