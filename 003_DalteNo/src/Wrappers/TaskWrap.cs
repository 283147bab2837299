using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Wrappers
{
	public class TaskWrap : ITaskWrap
	{
		public Task Delay(int ms, CancellationToken cancellationToken = default)
		{
			return Task.Delay(ms, cancellationToken);
		}

		public Task Delay(TimeSpan timeSpan, CancellationToken cancellationToken = default)
		{
			return Task.Delay(timeSpan, cancellationToken);
		}
	}
}
