using System;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// In some flows the string argument is used for a task that 
    /// requires passing a point to native code to operate on the string
    /// e.g. string.IsInterned. This is a special case if a string
    /// is returned un-modified from a method.
    /// </summary>
    public class IgnoreUnchangedStringForStringP2R : IBeforeTraceLookupCondition
    {
        private readonly int _parameterIndex;

        public IgnoreUnchangedStringForStringP2R(int parameterIndex)
        {
            _parameterIndex = parameterIndex;
        }

        #region Implementation of IBeforeTraceLookupCondition
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Assumes the index is within ParamArray; the factory takes it from the rule's source
            // pointer.
            var paramString = context.ParamArray[_parameterIndex] as string;
            var returnString = context.ReturnObject as string;
            // Both null, including non-string values, counts as unchanged and cancels.
            if (ReferenceEquals(paramString, returnString))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
