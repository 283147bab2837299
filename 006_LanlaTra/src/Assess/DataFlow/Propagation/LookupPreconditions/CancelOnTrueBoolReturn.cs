using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class CancelOnTrueBoolReturn : IBeforeTraceLookupCondition
    {
        #region Implementation of IBeforeTraceLookupCondition
        /// <summary>
        /// Propagation is cancelled when the return value is true. A non-bool or null return never
        /// cancels.
        /// </summary>
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            var obj = context.ReturnObject;
            if (obj is bool boolResult)
            {
                if (boolResult)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion
    }
}
