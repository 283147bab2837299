/*
 * Extension methods that read or remove a stack's top item without throwing on an empty stack,
 * returning false and default instead.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public static class StackExtensions
    {
        public static bool TryPeak<T>(this Stack<T> stack, out T result)
        {
            // Guards Peek and Pop, which throw on an empty stack.
            if (stack.Any())
            {
                result = stack.Peek();
                return true;
            }
            result = default;
            return false;
        }
        
        public static bool TryPop<T>(this Stack<T> stack, out T result)
        {
            if (stack.Any())
            {
                result = stack.Pop();
                return true;
            }
            result = default;
            return false;
        }
    }
}
