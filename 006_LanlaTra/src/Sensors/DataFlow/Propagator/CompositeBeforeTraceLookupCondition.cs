/*
 * Combines several before-lookup conditions into one, so a propagator can hold a single condition.
 * Members are checked in the order given, and propagation is cancelled as soon as any of them asks
 * for it.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow.Propagator;

namespace LanlaTra.Sensors.DataFlow.Propagator
{

  public class CompositeBeforeTraceLookupCondition : IBeforeTraceLookupCondition
  {
    public CompositeBeforeTraceLookupCondition(IEnumerable<IBeforeTraceLookupCondition> conditions)
    {
      // The sequence is copied into an array once, so later changes to the passed collection do
      // not affect the checks.
      _conditions = conditions.ToArray();
    }

    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      for (int i = 0; i < _conditions.Length; i++)
      {
        if (_conditions[i].ShouldCancelPropagation(ref context, target, sources))
          return true;
      }

      return false;
    }

    private IBeforeTraceLookupCondition[] _conditions;
  }
}
