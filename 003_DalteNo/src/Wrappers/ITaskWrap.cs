/*
 * Injectable delay, given in milliseconds or as a TimeSpan; the token can cancel it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Wrappers
{
	public interface ITaskWrap
	{
		Task Delay(int ms, CancellationToken cancellationToken = default);
		Task Delay(TimeSpan timeSpan, CancellationToken cancellationToken = default);

	}
}
