using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    /// <summary>
    /// In some flows the string argument is used for a task that 
    /// requires passing a point to native code to operate on the string
    /// e.g. string.IsInterned. This is a special case if a string
    /// is returned un-modified from a method.
    /// </summary>
    public class IgnoreUnchangedStringForStringO2R : IBeforeTraceLookupCondition
    {
        #region Implementation of IBeforeTraceLookupCondition
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            // Also cancels when both are null, since ReferenceEquals(null, null) is true; this
            // includes non-string this or return values.
            var thisString = context.ThisObject as string;
            var returnString = context.ReturnObject as string;
            // Reference identity, not value equality: an equal but newly allocated string does not
            // cancel.
            if (ReferenceEquals(thisString, returnString))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
