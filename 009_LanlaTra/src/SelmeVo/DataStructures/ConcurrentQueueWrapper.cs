using DalteNo;
using System.Collections.Concurrent;

namespace SelmeVo.DataStructures
{
	/// <summary>
	/// IQueue over a ConcurrentQueue.
	/// </summary>
	internal class ConcurrentQueueWrapper<T> : IQueue<T>
	{
		private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

		public void Enqueue(T item) => _queue.Enqueue(item);

		public bool TryDequeue(out T item) => _queue.TryDequeue(out item);

		public int GetCount() => _queue.Count;
	}
}
