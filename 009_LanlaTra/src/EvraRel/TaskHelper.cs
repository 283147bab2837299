/*
 * Reads the outcome of a task passed as a plain object, falling back to a default for null or
 * anything that is not a Task<bool>.
 */
using System.Threading.Tasks;
using DalteNo;

namespace EvraRel
{
    public class TaskHelper : ITaskHelper
    {
        public bool GetBoolResult(object task, bool defaultValue)
        {
            if (task == null)
            {
                return defaultValue;
            }

            Task<bool> t = task as Task<bool>;
            if (t == null)
            {
                return defaultValue;
            }

#pragma warning disable S4462 // Calls to "async" methods should not be blocking
            // Result blocks the caller until the task finishes and rethrows a fault wrapped in
            // AggregateException.
            return t.Result;
#pragma warning restore S4462 // Calls to "async" methods should not be blocking
        }

    }
}
