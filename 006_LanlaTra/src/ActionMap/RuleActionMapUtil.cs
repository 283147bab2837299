using DalteNo.Policy;
using LanlaTra.DataFlow;

namespace LanlaTra.ActionMap
{
    public static class RuleActionMapUtil
    {
        /// <summary>
        /// Cached once so This and Return pointers share one delegate instead of allocating per
        /// rule.
        /// </summary>
        private static readonly SelectTargetDelegate SelectThis = (ref DataFlowContext context) => context.ThisObject;
        private static readonly SelectTargetDelegate SelectReturn = (ref DataFlowContext context) => context.ReturnObject;

        /// <summary>
        /// Build a function that builds the function that selects the specified data from the DataFlowContext.
        /// </summary>
        /// <param name="targetPointer">The TargetPointer specifying the data to select from the DataFlowContext.</param>
        /// <returns>SelectTarget delegate selecting the data from the DataFlowContext.</returns>
        public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer)
        {
            if (targetPointer.Type == DataPointerType.This)
            {
                return SelectThis;
            }
            if (targetPointer.Type == DataPointerType.Return)
            {
                return SelectReturn;
            }
            if (targetPointer.Type == DataPointerType.Argument)
            {
                // An index past the end of ParamArray selects null instead of throwing, for
                // example index 3 with two arguments.
                return (ref DataFlowContext context) =>
                    targetPointer.ParameterIndex >= context.ParamArray.Length
                        ? null
                        : context.ParamArray[targetPointer.ParameterIndex];
            }
            // should not be ever used.
            return (ref DataFlowContext context) => null;
        }
    }
}
