namespace EvraRel.Model
{
    using LanlaTra.Model;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Links a thread, or an object living on its stack, to a ThreadContext without keeping
    /// the key alive; an entry goes away once its key is collected.
    /// </summary>
    public class ThreadContextMap : IThreadContextMap
    {
        //Need to add lock for add/remove in ConditionalWeakTable
        private object _addLock = new object();

        /// <summary>
        /// Sets the custom thread data for each thread.  If there is already a TelrarioThreadObj for the thread, we need to replace it
        /// </summary>
        /// <param name="key">The thread is the key set in the ConditionalWeakTable</param>
        /// <param name="thread">The value we are setting for the thread key</param>
        public void AddOrReplace(object key, ThreadContext thread)
        {
            // GetValue either adds the supplied context or returns the one already stored, and
            // does both in one step.
            var currentThreadValue = _threadMap.GetValue(key, (t) => thread);

            //If GetValue returned the given thread context, it was just added and nothing needs replacing
            if (thread == currentThreadValue)
            {
                return;
            }
            //Note: ConditionalWeakTable add/remove is not thread safe so we need to add a lock so we don't have 2 threads trying to remove the entry at once
            lock (_addLock)
            {
                //Check again to verify that it wasn't added by the previous thread while we were waiting on the lock
                if (!Remove(key))
                {
                    // Another thread removed the entry first and that thread will put its own
                    // context in, so this call stops here.
                    return;
                }
                //Add the new thread to the ConditionalWeakTable.  If this fails because another thread added, that's ok because the resulting thread will be the same (thread key is the same)
                //There is an issue in .Net 4.0 for ConditionalWeakTable where Add/Remove only remove one item at a time from the table.  Since this is for Azure app service using the TelrarioProfiler, we should only be targeting >=4.5 where this issue is resolved.
                //This is known and documented to only work on iis/.Net 4.5
                //https://msdn.microsoft.com/en-us/library/dd287757(v=vs.110).aspx
                try
                {
                    // Add throws ArgumentException if the key has come back, for example through a
                    // concurrent GetValue that does not take _addLock.
                    _threadMap.Add(key, thread);
                }
                catch (System.ArgumentException)
                {
                    //Do nothing because there is a race condition if we don't have a lock and multiple threads can enter the method.  Eat the exception if add fails since it should still be added
                }
            }
        }

        /// <summary>
        /// Try to get the ThreadContext for the given Key from the Conditional Weak TThread Table
        /// </summary>
        /// <param name="key">Object used as a key for the CONDITIONALWEAKTABLE for storing the contextMap - should be the managed thread or a stack variable on the managed thread</param>
        /// <param name="thread">The ThreadContext stored in the threadMap</param>
        /// <returns></returns>
        public bool TryGetValue(object key, out ThreadContext thread)
        {
            // ConditionalWeakTable throws on a null key, so null is answered as not found.
            if (key == null)
            {
                thread = null;
                return false;
            }
            return _threadMap.TryGetValue(key, out thread);
        }

        /// <summary>
        /// Removes the thread context from the thread context map. This causes the contast thread context to be disposed since the thread is garbage collected and there are no references to the thread context when the trace ends
        /// </summary>
        /// <param name="key">The key for the contextmap for the current thread context. The key is a stack variable for the xThreadBeginAndEndInvoke</param>
        public bool Remove(object key)
        {
            return _threadMap.Remove(key);
        }

        /// <summary>
        /// Conditional Weak Table to map a Managed thread or stack variable on a managed thread to a ThreadContext object
        /// </summary>
        private ConditionalWeakTable<object, ThreadContext> _threadMap = new ConditionalWeakTable<object, ThreadContext>();
    }
}
