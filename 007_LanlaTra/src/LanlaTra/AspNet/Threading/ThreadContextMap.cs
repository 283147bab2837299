namespace LanlaTra.AspNet.Threading
{
    using System.Runtime.CompilerServices;
    using DalteNo.Logs;
    using DalteNo.Logs.Loggers.Debugging;

    /// <summary>
    /// Thread state info for use when suspending and moving request processing to other threads
    /// </summary>
    public class ThreadContextMap : IThreadContextMap
    {
        /// <summary>
        /// This logger is only for debugging purposes
        /// </summary>
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ThreadContextMap");

        /// <summary>
        /// Weak keys let an entry go away once the request key is collected, even if
        /// HandleRequestEnd never runs.
        /// </summary>
        private readonly ConditionalWeakTable<object, ThreadContext> _threadMap =
            new ConditionalWeakTable<object, ThreadContext>();

        // since supported versions of .net, are not guaranteed to have a removeThenAdd on the table and
        // ConditionalWeakTable isn't actually purely thread safe for add and removes without adding this lock object
        private readonly object _addLock = new object();

        /// <summary>
        /// Adds or overwrites ThreadContext object that contains info related to a thread in
        /// the _threadMap. This is complicated due to the fact that there is no remove-then-add
        /// </summary>
        /// <param name="key"></param>
        /// <param name="threadContext"></param>
        public void AddOrReplace(object key, ThreadContext threadContext)
        {
            // GetValue adds the value when the key is absent. It returns a different instance only
            // when an entry already exists, and only that case needs the remove-and-add below.
            if (this._threadMap.GetValue(key, _ => threadContext) != threadContext)
            {
                // The lock makes remove-and-add a single step between callers of this method;
                // without it, two replacers could interleave and one Add would throw.
                lock (this._addLock)
                {
                    // If Remove fails, another path removed the entry in between; the new context
                    // is then not stored, and only a warning is logged.
                    if (Remove(key))
                    {
                        try
                        {
                            this._threadMap.Add(key, threadContext);
                            Logger.Warn($"Existing ThreadContext associated with request {key.GetHashCode()} was replaced. This is not expected. Request data for this thread may be incorrect.");
                        }
                        catch (System.ArgumentException ex)
                        {
                            // Add throws ArgumentException when the key is already present, which
                            // can happen if a caller outside the lock adds it between the Remove
                            // and the Add.
                            Logger.Warn(ex, $"ArgumentException encountered when replacing (remove then add) value with key: {key.GetHashCode()}. Request data for this thread may be incorrect.");
                        }
                    }
                    else
                    {
                        Logger.Warn($"Failed to find and remove existing ThreadContext associated with request {key.GetHashCode()}. This is not expected. Request data for this thread may be incorrect.");
                    }
                }
            }
        }

        /// <summary>
        /// Gets a ThreadContext object that contains info related to a thread.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="threadContext"></param>
        public bool TryGetValue(object key, out ThreadContext threadContext)
        {
            // ConditionalWeakTable throws on a null key, so null is reported as not found.
            if (key != null)
            {
                return this._threadMap.TryGetValue(key, out threadContext);
            }
            else
            {
                threadContext = null;
                return false;
            }
        }

        public bool Remove(object key)
        {
            return this._threadMap.Remove(key);
        }
    }
}
