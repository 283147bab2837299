/*
 * Try-style extractors for log metadata, each reporting success and giving the value through an
 * out parameter; the date one reads split parts from a start index.
 */
using System;

namespace LanlaTra.Logs
{
	public interface IMetadataMatcher
	{
		bool TryString(string metadata, out string value);
		bool TryPid(string metadata, out int? pid);
		bool TryDate(string[] metadataParts, int startIndex, out DateTime? date);
		bool TryTime(string metadata, out TimeSpan? timeSpan);
		bool TryRolloverCounter(string metadata, out int? rolloverCounter);
		bool TryLastWrite(string location, out DateTime? lastWrite);
		bool TryFileSize(string location, out long? byteSize);
	}
}
