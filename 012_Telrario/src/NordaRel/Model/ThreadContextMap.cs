/*
 * Maps objects to ThreadContext values in a ConditionalWeakTable, so an entry is dropped once its
 * key object is otherwise unreachable. AddOrReplace inserts directly when the key is new, or
 * removes and re-adds under a lock; lookups and removal pass straight through to the table.
 */
namespace NordaRel.Model
{
    using System.Runtime.CompilerServices;
    using LanlaTra.Model;

    /// <summary>
    /// BCL ConditionalWeakTable wrapper that provides inheritable function
    /// </summary>
    public class ThreadContextMap : IThreadContextMap
    {
        /// <summary>
        /// Wrapped ConditionalWeakTable
        /// </summary>
        private ConditionalWeakTable<object, ThreadContext> _threadMap = new ConditionalWeakTable<object, ThreadContext>();

        private object _addLock = new object();

        /// <inheritdoc/>
        public void AddOrReplace(object key, ThreadContext thread)
        {
            // GetValue stores thread only if the key has no entry; otherwise it returns the
            // existing value, so a different result means a replacement is needed.
            ThreadContext orig = _threadMap.GetValue(key, (t) => { return thread; });
            if (thread != orig)
            {
                lock (_addLock)
                {
                    if (Remove(key))
                    {
                        try
                        {
                            // If another caller added the key between Remove and Add, the
                            // ArgumentException is swallowed and that caller's value is kept.
                            _threadMap.Add(key, thread);
                        }
                        catch (System.ArgumentException) { }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public bool TryGetValue(object key, out ThreadContext thread)
        {
            // ConditionalWeakTable rejects null keys, so a null key reports not found with a null
            // out value.
            if (key != null)
            {
                return _threadMap.TryGetValue(key, out thread);
            }

            thread = null;
            return false;
        }

        /// <inheritdoc/>
        public bool Remove(object key)
        {
            return _threadMap.Remove(key);
        }
    }
}
