/*
 * Implements IDataStructureFactory by returning new EvraRel wrappers for concurrent collections, a
 * task helper and a weak object table, so DalteNo code reaches them only through interfaces. Each
 * call builds a fresh instance, and nothing is cached or shared between calls.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using DalteNo;

namespace EvraRel
{
    public class DataStructureFactory : IDataStructureFactory
    {
        public IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>()
        {
            return new ConcurrentDictionaryWrapper<TKey, TValue>();
        }

        public IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>(IEqualityComparer<TKey> comparer)
        {
            return new ConcurrentDictionaryWrapper<TKey, TValue>(comparer);
        }

        public IQueue<TValue> BuildConcurrentQueue<TValue>()
        {
            return new ConcurrentQueueWrapper<TValue>();
        }

        public ITaskHelper GetTaskHelper()
        {
            return new TaskHelper();
        }

        public IObjectWeakTable<TKey, TValue> BuildWeakMapObjectTable<TKey, TValue>() 
            where TKey : class 
            where TValue : class
        {
            // The class constraints are needed because ConditionalWeakTable accepts only reference
            // types for both keys and values.
            return new ConditionalWeakMapObjectTable<TKey, TValue>();
        }
    }
}
