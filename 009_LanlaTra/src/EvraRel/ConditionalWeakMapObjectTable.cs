/*
 * Adapts the framework's ConditionalWeakTable to the DalteNo IObjectWeakTable interface, passing
 * each call straight through so values stay attached to keys without the table keeping those keys
 * alive.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EvraRel
{
    public class ConditionalWeakMapObjectTable<TKey, TValue> : DalteNo.IObjectWeakTable<TKey, TValue> 
        where TKey : class 
        where TValue : class
    {
        private ConditionalWeakTable<TKey, TValue> weakMap = new ConditionalWeakTable<TKey, TValue>();

        public void Add(TKey key, TValue value)
        {
            weakMap.Add(key, value);
        }

        public TValue GetValue(TKey key, Func<TKey,TValue> value)
        {
            // The Func is wrapped because ConditionalWeakTable.GetValue takes its own callback
            // type; the factory runs only when the key has no entry yet.
            return weakMap.GetValue(key, delegate(TKey t) {
                    return value(t);
                });
        }

        public bool Remove(TKey key)
        {
            return weakMap.Remove(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return weakMap.TryGetValue(key, out value);
        }
    }
}
