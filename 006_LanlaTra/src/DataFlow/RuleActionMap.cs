using DalteNo;
using DalteNo.Policy;
using System;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Represents a map of <see cref="Rule"/> to <see cref="IDataFlowAction"/>. Also contains a number of methods to assist in the 
    /// organization of those actions and rules.
    /// </summary>
    public static class RuleActionMap
    {
        /// <summary>
        /// These are shared because selecting "this" or the return value needs nothing from the
        /// pointer.
        /// </summary>
        private static SelectTargetDelegate _selectThis = (ref DataFlowContext context) => context.ThisObject;
        private static SelectTargetDelegate _selectReturn = (ref DataFlowContext context) => context.ReturnObject;

        /// <summary>
        /// Builds a "target of action" selection function. Every action "targets" a specific object; e.g. a rule that says to blacklist "this" will target objects of type "this".
        /// That method locates the target of the action, and given a location, we need to build up the expression path to retrieve that object. A <see cref="SelectTargetDelegate"/>
        /// returned from this function can retrieve the object we need from the given <see cref="DataFlowContext"/>.
        /// </summary>
        /// <param name="targetPointer">The pointer to use</param>
        /// <returns>A SelectTargetDelegate for this pointer.</returns>
        public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer)
        {
            if (targetPointer.Type == DataPointerType.This)
                return _selectThis;
            else if(targetPointer.Type == DataPointerType.Return)
                return _selectReturn;
            else if (targetPointer.Type == DataPointerType.Arg)
                return (ref DataFlowContext context) => {
                    // An index past the end of the argument array gives null instead of throwing.
                    // For example, index 2 with two arguments returns null.
                    if (targetPointer.ParameterIndex >= context.ParamArray.Length)
                        return null;
                    return context.ParamArray[targetPointer.ParameterIndex];
                };

            // A pointer of any other type selects nothing and always gives null.
            return (ref DataFlowContext context) => null;
        }
    }
}
