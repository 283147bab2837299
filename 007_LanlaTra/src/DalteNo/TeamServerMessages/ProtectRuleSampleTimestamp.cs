/*
 * Records when a sample started and how long it ran, serialized as "start" and "elapsed". The
 * parameterless constructor stamps the current UTC time, and the other constructors replace it
 * with the given start.
 */
namespace DalteNo.TeamServerMessages
{
	using System;
	using System.Runtime.Serialization;

	[DataContract]
	public class ProtectRuleSampleTimestamp
	{
		[DataMember(Name = "start")]
		public DateTime Start { get; set; } = DateTime.UtcNow;

		[DataMember(Name = "elapsed")]
		public long ElapsedMilliseconds { get; set; }

		public ProtectRuleSampleTimestamp()
		{
		}

		public ProtectRuleSampleTimestamp(DateTime startTime)
		{
			this.Start = startTime;

			this.ElapsedMilliseconds = 0;
		}

		public ProtectRuleSampleTimestamp(DateTime startTime, long elapsedMs)
		{
			this.Start = startTime;

			this.ElapsedMilliseconds = elapsedMs;
		}
	}
}
