using System;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation;

namespace LanlaTra.Actions
{
    /// <summary>
    /// Utility that builds the function selecting the target object a policy <see cref="DataPointer"/> refers to.
    /// </summary>
    public static class RuleActionMapUtil
    {
        /// <summary>
        /// Cached once so every This or Return pointer shares the same delegate instead of
        /// allocating a new one per rule.
        /// </summary>
        private static readonly SelectTargetDelegate ThisTargetFunction = c => c.ThisObject;
        private static readonly SelectTargetDelegate ReturnTargetFunction = c => c.ReturnObject;

        public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer)
        {
            switch (targetPointer.Type)
            {
                case DataPointerType.This:
                    return ThisTargetFunction;
                case DataPointerType.Return:
                    return ReturnTargetFunction;
                case DataPointerType.Parameter:
                    // should be safe, `ParameterIndex` protected by if-statement
                    return c =>
                    {
                        // index-out-of-range doesn't necessarily indicate user error. could be some
                        // implementation of derived class calling a method with varying parameter lists.
                        // e.g. string.Join(x, y) vs. string.Join(x, ..y, z)
                        if (targetPointer.ParameterIndex >= c.ParamArray.Length)
                        {
                            // A rule index beyond the actual argument count yields no target
                            // rather than throwing.
                            return null;
                        }

                        return c.ParamArray[targetPointer.ParameterIndex];
                    };
            }

            // Any other pointer type selects no target, so the returned function always yields
            // null.
            return _ => null;
        }
    }
}
