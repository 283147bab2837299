using DalteNo;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SelmeVo.DataStructures
{
	/// <summary>
	/// IConcurrentDictionary over a ConcurrentDictionary.
	/// </summary>
	internal class ConcurrentDictionaryWrapper<TKey, TValue> : IConcurrentDictionary<TKey, TValue>
	{
		private readonly ConcurrentDictionary<TKey, TValue> _dictionary;

		public ConcurrentDictionaryWrapper()
		{
			_dictionary = new ConcurrentDictionary<TKey, TValue>();
		}

		public ConcurrentDictionaryWrapper(IEqualityComparer<TKey> comparer)
		{
			_dictionary = new ConcurrentDictionary<TKey, TValue>(comparer);
		}

		public ICollection<TKey> Keys => _dictionary.Keys;

		public ICollection<TValue> Values => _dictionary.Values;

		public int Count => _dictionary.Count;

		public bool ContainsKey(TKey key) => _dictionary.ContainsKey(key);

		public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory) => _dictionary.GetOrAdd(key, valueFactory);

		public TValue AddOrUpdate(TKey key, TValue addValue, Func<TKey, TValue, TValue> updateValueFactory) => _dictionary.AddOrUpdate(key, addValue, updateValueFactory);

		public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

		public bool TryRemove(TKey key, out TValue value) => _dictionary.TryRemove(key, out value);

		public bool TryAdd(TKey key, TValue value) => _dictionary.TryAdd(key, value);

		public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _dictionary.GetEnumerator();

		public void Clear() => _dictionary.Clear();

		public IDictionary<TKey, TValue> GetDictionaryInterface() => _dictionary;
	}
}
