/*
 * Cancels propagation when none of the rule's sources holds a non-empty string.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions
{
    public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
    {
        private readonly DataPointer[] _sources;

        public IgnoreEmptyStringSourceCondition(DataPointer[] sources)
        {
            _sources = sources;
        }

        #region Implementation of IBeforeTraceLookupCondition
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target)
        {
            for (var i = 0; i < _sources.Length; i++)
            {
                var source = _sources[i];
                var obj = context.GetSpecifiedObject(source);
                // One non-empty string source is enough to keep propagation; null, non-string and
                // "" values do not count.
                if (!string.IsNullOrEmpty(obj as string))
                {
                    return false;
                }
            }
            // Also reached when the source list is empty, so a rule with no sources always
            // cancels.
            return true;
        }
        #endregion
    }
}
