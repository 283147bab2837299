/*
 * Builds concurrent dictionaries, queues, weak-keyed object tables and task helpers behind
 * interfaces, so callers depend only on IDataStructureFactory; every call constructs a fresh
 * instance.
 */
using DalteNo;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace SelmeVo.DataStructures
{
	public class DataStructureFactory : IDataStructureFactory
	{
		public IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>() => new ConcurrentDictionaryWrapper<TKey, TValue>();

		
		public IConcurrentDictionary<TKey, TValue> BuildConcurrentDictionary<TKey, TValue>(IEqualityComparer<TKey> comparer) => new ConcurrentDictionaryWrapper<TKey, TValue>(comparer);

		
		public IQueue<TValue> BuildConcurrentQueue<TValue>() => new ConcurrentQueueWrapper<TValue>();


		/// <summary>
		/// Both type arguments must be classes, since the weak table keys entries by object
		/// reference.
		/// </summary>
		public IObjectWeakTable<TKey, TValue> BuildWeakMapObjectTable<TKey, TValue>() where TKey : class where TValue : class => new ConditionalWeakMapObjectTable<TKey, TValue>();


		public ITaskHelper GetTaskHelper() => new TaskHelper();
	}
}
