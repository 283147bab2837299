/*
 * Queues a parameterless action to run on a pool thread.
 */
using System;

namespace DalteNo.Wrappers
{
	public interface IThreadPoolWrap
	{
		void QueueUserWorkItem(Action callBack);
	}
}
