/*
 * Queues a callback on the thread pool through Task.Run and discards the returned task.
 */
using System.Threading.Tasks;

namespace DalteNo.Wrappers {
	public class ThreadPoolWrap : IThreadPoolWrap {
		public void QueueUserWorkItem(System.Action callBack) {
			Task.Run(callBack);
		}
	}
}
