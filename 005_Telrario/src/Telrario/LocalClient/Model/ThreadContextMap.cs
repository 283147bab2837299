using LanlaTra.Sensors.Model;
using System;
using System.Runtime.CompilerServices;

namespace Telrario.LocalClient.Model
{
    /// <summary>
    /// Entries are weakly keyed, so a context lives only while its key object is still reachable.
    /// </summary>
    public class ThreadContextMap : IThreadContextMap
    {
        private ConditionalWeakTable<object, ThreadContext> _threadMap = new ConditionalWeakTable<object, ThreadContext>();
        private readonly object _addLock = new object();

        public void AddOrReplace(object key, ThreadContext thread)
        {
            // GetValue inserts the given context only if the key has none; if it returns the same
            // instance, the key was new or already held this context.
            var oldThread = _threadMap.GetValue(key, (t) => thread);

            if (thread == oldThread)
            {
                return;
            }

            // Serializes the remove-then-add between callers of this method only; GetValue and
            // other calls do not take this lock.
            lock (_addLock)
            {
                // Nothing is added when Remove finds no entry, for example when another caller
                // removed it first.
                if (Remove(key))
                {
                    try
                    {
                        // lock does not appear to work with ConditionalWeakTable.
                        // It is possible key has been added by another thread, in which case an exception will be thrown. keep attempt after Remove() for speed
                        _threadMap.Add(key, thread);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }
        }

        public bool TryGetValue(object key, out ThreadContext thread)
        {
            // ConditionalWeakTable throws on a null key, so null is reported as not found.
            if (key == null)
            {
                thread = null;
                return false;
            }

            return _threadMap.TryGetValue(key, out thread);
        }

        public bool Remove(object key)
        {
            return _threadMap.Remove(key);
        }
    }
}
