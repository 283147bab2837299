using System.Linq;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Non-throwing Peek and Pop helpers. An empty stack yields false and default instead of an
    /// exception.
    /// </summary>
    public static class StackExtensions
    {
        /// <summary>
        /// Gets a value indicating if any items exist in the stack and
        /// peeks them into the result parameter.
        /// <br/><br/>
        /// Use this instead of Peek() directly to avoid try/catch in the common
        /// no-taint case.
        /// </summary>
        public static bool TryPeak<T>(this Stack<T> stack, out T result)
        {
            if (stack.Any())
            {
                result = stack.Peek();
                return true;
            }
            
            // For reference types default is null, so callers must rely on the return value rather
            // than testing the result.
            result = default;
            return false;
        }
        
        /// <summary>
        /// Gets a value indicating if any items exist in the stack and
        /// peeks them into the result parameter.
        /// <br/><br/>
        /// Use this instead of Peek() directly to avoid try/catch in the common
        /// no-taint case.
        /// </summary>
        public static bool TryPeakFor<TExpected>(this Stack<object> stack, out TExpected result)
        {
            if (stack.Any())
            {
                object item = stack.Peek();
                
                // While not different from the is (whatever) is, this is a single cast
                if (item is TExpected cast)
                {
                    result = cast;
                    return true;
                }
            }
            
            result = default;
            return false;
        }
        
        /// <summary>
        /// Gets a value indicating if any items exist in the stack and
        /// pops them into the result parameter.
        /// <br/><br/>
        /// Use this instead of Pop() directly to avoid try/catch in the common
        /// no-taint case.
        /// </summary>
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
        
        /// <summary>
        /// Gets a value indicating if any items exist in the stack and
        /// pops them into the result parameter.
        /// <br/><br/>
        /// Use this instead of Pop() directly to avoid try/catch in the common
        /// no-taint case.
        /// </summary>
        public static bool TryPopFor<TExpected>(this Stack<object> stack, out TExpected result)
        {
            if (stack.Any())
            {
                // The item is popped before its type is checked, so a false result can still
                // remove the top item. TryPeakFor leaves it in place.
                object item = stack.Pop();

                // While not different from the is (whatever) is, this is a single cast
                if (item is TExpected cast)
                {
                    result = cast;
                    return true;
                }
            }

            result = default;
            return false;
        }
    }
}
