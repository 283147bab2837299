using System;
using System.Collections.Generic;

namespace DalteNo
{
    /// <summary>
    /// Hands out concurrency structures behind interfaces so callers do not depend on a concrete
    /// implementation.
    /// </summary>
    public interface IDataStructureFactory
    {
        IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>();
        IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>(IEqualityComparer<TKey> comparer);
        IQueue<TValue> BuildConcurrentQueue<TValue>();
        ITaskHelper GetTaskHelper();
        IObjectWeakTable<TKey, TValue> BuildWeakMapObjectTable<TKey, TValue>() where TKey : class where TValue : class;
    }

    /// <summary>
    /// While it would be nice to just use the ConcurrentDictionary implementation, .Net2.0 doesn't have that type, so this is the surrogate for it
    /// </summary>
    public interface IConcurrentDictionary<TKey, TValue>
    {
        bool ContainsKey(TKey key);

        /// <summary>
        /// The factory receives the key and is only expected to run when the key is absent.
        /// </summary>
        TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory);

        /// <summary>
        /// addValue is stored for a new key; otherwise updateValueFactory gets the key and the old
        /// value and its result is stored.
        /// </summary>
        TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory);

        bool TryGetValue(TKey key, out TValue value);

        bool TryRemove(TKey key, out TValue value);

        bool TryAdd(TKey key, TValue value);

        /// <summary>
        /// Key and value snapshots are not promised to stay in step with later writes.
        /// </summary>
        System.Collections.Generic.ICollection<TKey> Keys { get; }

        System.Collections.Generic.ICollection<TValue> Values { get; }

        System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator();

        /// <summary>
        /// 
        /// Warning!!!! The ConcurrentDictionary and SimpleConcurrentDictionary do not implement Count the same way.
        /// 
        /// </summary>
        int Count { get; }

        void Clear();

        /// <summary>
        /// This returns the full IDictionary interface implemented by the proper dictionary. It should only be used by methods requiring that interface type.
        /// 
        /// Warning!!  This is not concurrent safe
        /// </summary>
        /// <returns></returns>
        System.Collections.Generic.IDictionary<TKey, TValue> GetDictionaryInterface();
    }

    /// <summary>
    /// A minimal queue contract; TryDequeue returns false when empty instead of throwing.
    /// </summary>
    public interface IQueue<T>
    {
        void Enqueue(T item);

        bool TryDequeue(out T item);

        int GetCount();
    }

    public interface ITaskHelper
    {
        /// <summary>
        /// defaultValue is what callers get when no bool result can be read from the task object.
        /// </summary>
        bool GetBoolResult(object task, bool defaultValue);
    }

    /// <summary>
    /// Both type parameters must be reference types, as weak tables keyed on objects require.
    /// </summary>
    public interface IObjectWeakTable<TKey, TValue> where TKey : class where TValue : class
    {
        // This is easier than relying on exceptions thrown
        bool TryGetValue(TKey key, out TValue value);

        /// <summary>
        /// The factory builds the value for a key not yet in the table.
        /// </summary>
        TValue GetValue(TKey key, Func<TKey, TValue> value);

        void Add(TKey key, TValue value);

        bool Remove(TKey key);
    }
}
