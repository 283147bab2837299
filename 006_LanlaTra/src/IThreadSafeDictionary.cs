using System;
using System.Collections.Generic;

namespace LanlaTra
{
    /// <summary>
    /// Defines an interface for a thread safe dictionary
    /// </summary>
    public interface IThreadSafeDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Adds the specified key and value to the dictionary if no key exists
        /// or returns the existing value in the dictionary
        /// </summary>
        /// <param name="key">The key of the element to add</param>
        /// <param name="value">The value of the element to add</param>
        /// <returns>The value added to the dictionary for the key, or the existing value in the dictionary</returns>
        TValue GetOrAdd(TKey key, TValue value);

        /// <summary>
        /// Adds the specified key and a value returned from the valueFactory if no key exists
        /// or returns the existing value in the dictionary
        /// </summary>
        /// <param name="key">The key of the element to add</param>
        /// <param name="valueFactory">The function to invoke to calculate the value to add if there is currently no value for the specified key</param>
        /// <returns>The value added to the dictionary for the key, or the existing value in the dictionary</returns>
        TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory);

        /// <summary>
        /// Tries to add the specified key and value to the dictionary
        /// </summary>
        /// <param name="key">The key of the element to add</param>
        /// <param name="value">The value of the element to add</param>
        /// <returns>True if the specified key and value were added, otherwise, false</returns>
        bool TryAdd(TKey key, TValue value);

        /// <summary>
        /// Adds a new or updates an existing key and value in the dictionary
        /// </summary>
        /// <param name="key">The key to add to the dictionary</param>
        /// <param name="addValue">The value to add for the specified key</param>
        /// <param name="updateValueFactory">The function used to generate a new value for an existing key based on the key's existing value</param>
        TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory);

        /// <summary>
        /// Gets an GUID to uniquely identify the Dictionary
        /// </summary>
        Guid Id { get; }

        /// <summary>
        /// Completes the concurrent-style API: removes and returns the value atomically with
        /// respect to other callers.
        /// </summary>
        bool TryRemove(TKey key, out TValue value);
    }
}
