namespace LanlaTra.Product.Assess.Dataflow.Propagation.LookupPreconditions
{
    /// <summary>
    /// Prevents trace propagation if all elements of an array are null or empty
    /// strings.
    /// </summary>
    public class IgnoreStringArrayWithOnlyInvalidElements: IBeforeTraceLookupCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref Instrumentation.DataflowContext context, object target)
        {
            // A null target cancels, while a non-null target that is not a string[] is let through
            // below.
            if (target == null)
            {
                return true;
            }

            var array = target as string[];
            if (array == null)
            {
                return false;
            }

            // An empty array has no valid element and so cancels.
            for (var i = 0; i < array.Length; i++)
            {
                if (!string.IsNullOrEmpty(array[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
