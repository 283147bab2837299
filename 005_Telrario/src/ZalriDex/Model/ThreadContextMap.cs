/*
 * Maps arbitrary key objects to ThreadContext values through a ConditionalWeakTable, so an entry
 * lasts only while its key is otherwise referenced.
 */
using LanlaTra.Model;
using System.Runtime.CompilerServices;

namespace ZalriDex.Model
{
    public class ThreadContextMap : IThreadContextMap
    {
        private readonly ConditionalWeakTable<object, ThreadContext> _threadMap = new ConditionalWeakTable<object, ThreadContext>();

        private object _addLock = new object();

        public void AddOrReplace(object key, ThreadContext thread)
        {
            // GetValue stores thread if the key is absent and returns it, so a different reference
            // means another context was already stored.
            var existing = _threadMap.GetValue(key, t => thread);
            if ((object)existing != (object)thread)
            {
                lock (_addLock)
                {
                    if (Remove(key))
                    {
                        try
                        {
                            // If another caller stored the key after Remove, Add throws
                            // ArgumentException, which is swallowed and leaves that value.
                            _threadMap.Add(key, thread);
                        }
                        catch (System.ArgumentException) { }
                    }
                }                
            }            
        }

        public bool TryGetValue(object key, out ThreadContext thread)
        {
            bool hasValue = false;

            // A null key gives false and a null thread without touching the table.
            if(key != null)
                hasValue = _threadMap.TryGetValue(key, out thread);
            else
                thread = null;

            return hasValue;
        }

        public bool Remove(object key)
        {
            return _threadMap.Remove(key);
        }
    }
}
