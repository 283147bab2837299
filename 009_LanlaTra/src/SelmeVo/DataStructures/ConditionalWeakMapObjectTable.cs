using DalteNo;
using System;
using System.Runtime.CompilerServices;

namespace SelmeVo.DataStructures
{
	/// <summary>
	/// A thread safe object table that uses <see cref="ConditionalWeakTable{TKey, TValue}"/> the automatically
	/// remove objects when they are garbage collected.
	/// </summary>
	/// <typeparam name="TKey">The type of the key used to locate objects in the table.</typeparam>
	/// <typeparam name="TValue">The type of the value stored int he table.</typeparam>
	internal class ConditionalWeakMapObjectTable<TKey, TValue> : IObjectWeakTable<TKey, TValue> where TKey : class where TValue : class
	{
		/// <summary>
		/// Keys are compared by reference, and a value is kept alive only as long as its key is
		/// reachable.
		/// </summary>
		readonly ConditionalWeakTable<TKey, TValue> weakMap = new ConditionalWeakTable<TKey, TValue>(); // to enable built in collection
		
		/// <summary>
		/// Adds the key value pair to the weak table. The key is of a weak reference, meaning that
		/// collection of this key by the GC will cause the value to removed from the table as well.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public void Add(TKey key, TValue value)
		{
			// Throws ArgumentException if the key is already present, and ArgumentNullException
			// for a null key.
			this.weakMap.Add(key, value);
		}

		/// <summary>
		/// If the given key exists in the table, the the value is returned. Otherwise the callback method
		/// is called and used t orpopulate the table with a key and new value. The new value is then returned.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		public TValue GetValue(TKey key, Func<TKey, TValue> value)
		{
			// The factory may run on several threads for the same key, but only one result is
			// stored and returned to all of them.
			return this.weakMap.GetValue(key, (t) => value(t));
		}

		/// <summary>
		/// Removes the key and value from the table it it exists.
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool Remove(TKey key)
		{
			// Returns false when the key was never added or was already removed.
			return this.weakMap.Remove(key);
		}

		/// <summary>
		/// Attempts to get value and returns true if the value was found with the key.
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public bool TryGetValue(TKey key, out TValue value)
		{
			// Keys already collected can never be looked up, so a false result does not mean
			// Remove was called.
			return this.weakMap.TryGetValue(key, out value);
		}
	}
}
