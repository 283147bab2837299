/*
 * Extension methods that give Stack<T> non-throwing peek and pop. Each checks whether the stack
 * has any element. On an empty stack it returns false with result set to default(T) instead of
 * throwing.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public static class StackExtensions
    {
        public static bool TryPeak<T>(this Stack<T> stack, out T result)
        {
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
