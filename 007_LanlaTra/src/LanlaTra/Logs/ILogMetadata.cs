/*
 * Describes one log: its location and type plus nullable details such as process id, rollover
 * count, last write time and byte size.
 */
using System;

namespace LanlaTra.Logs
{
	public interface ILogMetadata
	{
		string Location { get; }

		int? Pid { get; }
		string LogType { get; }
		string ApplicationName { get; }
		string UserName { get; }
		string UniqueId { get; }
		int? RolloverCount { get; }
		DateTimeOffset? LastWrite { get; }
		long? ByteSize { get; }
	}
}
