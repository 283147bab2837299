/*
 * Cancels propagation unless the object behind the rule's first source pointer is a non-empty
 * string. A null source object, an empty string or any non-string object all cancel, and at least
 * one source pointer is expected.
 */
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Sensors.DataFlow.Propagator
{
  /// <summary>
  /// Checks if the source is an empty string.
  /// </summary>
  public class IgnoreEmptyStringSourceCondition : IBeforeTraceLookupCondition
  {
    public bool ShouldCancelPropagation(ref DataFlowContext context, object target, DataPointer[] sources)
    {
      var source = sources[0];

      if (context.GetSpecifiedObject(source) is object @object)
      {
        if (string.IsNullOrEmpty(@object as string))
          return true;
      }
      else
      {
        return true;
      }
      return false;
    }
  }
}
