using LanlaTra.Sensors.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Telrario.LocalClient.Model
{
    /// <summary>
    /// An unsynchronized dictionary that maps threads to their ThreadContext data.
    /// This should never be used with an unmanaged runtime as the ConditionalWeakTable that backs
    /// this map uses enumeration for internal cleanup.
    /// </summary>
    public class ThreadContextMap : IThreadContextMap
    {
        private ConditionalWeakTable<object, ThreadContext> contexts = new ConditionalWeakTable<object, ThreadContext>();
        private object lockObj = new object();

        /// <summary>
        /// The key is a weak reference. An entry lives only as long as its key object.
        /// </summary>
        public void AddOrReplace(object key, ThreadContext thread)
        {
            ThreadContext incomingThread = thread;
            ThreadContext tempThread;

            //Do an initial try get to avoid locking for the vast majority of cases.
            tempThread = contexts.GetValue(key, (obj) =>
            {
                return incomingThread;
            });

            if (tempThread == incomingThread)
            {
                //Assume we have already added our thread if it was returned by the GetValue method.
                return;
            }

            // Removing and then adding under the lock stops two writers from both replacing at
            // once.
            lock (lockObj)
            {
                // The new context is stored only if an entry was actually removed.
                if (Remove(key))
                {
                    //Always remove before adding to ensure semantics of the add
                    //are maintained for API methods that set request context before
                    //threads have been added to the map.
                    try
                    {
                        contexts.Add(key, incomingThread);
                        return;
                    }
                    catch (ArgumentException)
                    {
                        //Ignore already added exceptions and move on.
                        return;
                    }
                }
            }
        }

        public bool TryGetValue(object key, out ThreadContext thread)
        {
            // ConditionalWeakTable throws on a null key, so a null key reports not found instead.
            if (key == null)
            {
                thread = null;
                return false;
            }

            return contexts.TryGetValue(key, out thread);
        }

        public bool Remove(object key)
        {
            return contexts.Remove(key);
        }
    }
}
