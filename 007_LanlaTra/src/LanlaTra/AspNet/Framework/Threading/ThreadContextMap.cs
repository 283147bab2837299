/*
 * Keeps one ThreadContext per request key so that a later thread handling the same request can
 * find what an earlier one stored. Entries live in a ConditionalWeakTable, so the map does not
 * keep a key alive and an entry disappears once its key is collected. Lookups with a null key
 * return false instead of reaching the table.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace LanlaTra.AspNet.Framework.Threading
{
    /// <inheritdoc/>
    public class ThreadContextMap : IThreadContextMap
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ThreadContextMap");
        private readonly ConditionalWeakTable<object, ThreadContext> _threadMap = new ConditionalWeakTable<object, ThreadContext>();
        private readonly object _addLock = new object();

        public void AddOrReplace(object key, ThreadContext threadContext)
        {
            // The factory ignores its argument and returns the given context. When the key is new,
            // the given instance is stored and returned, so the reference comparison below is
            // false. A different result means another context was already stored for the key.
            var curThreadContext = _threadMap.GetValue(key, _ => threadContext);

            if (curThreadContext != threadContext)
            {
                var lockTaken = false;
                try
                {
                    Monitor.Enter(_addLock, ref lockTaken);

                    // ConditionalWeakTable has no overwrite, so replacing is a remove followed by
                    // an add under the lock. Add throws ArgumentException if the key was added
                    // again in between; that case is caught and logged.
                    if (Remove(key))
                    {
                        try
                        {
                            _threadMap.Add(key, threadContext);
                            Logger.Warn($"Existing ThreadContext associated with request {key.GetHashCode()} was replaced. This is not expected. Request data for this thread may be incorrect.");
                        }
                        catch (ArgumentException e)
                        {
                            Logger.Warn(e, $"ArgumentException encountered when replacing (remove then add) value with key: {key.GetHashCode()}. Request data for this thread may be incorrect.");
                        }
                    }
                    else
                    {
                        Logger.Warn($"Failed to find and remove existing ThreadContext associated with request {key.GetHashCode()}. This is not expected. Request data for this thread may be incorrect.");
                    }
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(_addLock);
                    }
                }
            }
        }

        public bool TryGetValue(object key, out ThreadContext threadContext)
        {
            if (key == null)
            {
                threadContext = null;
                return false;
            }

            return _threadMap.TryGetValue(key, out threadContext);
        }

        public bool Remove(object key) => _threadMap.Remove(key);
    }
}
