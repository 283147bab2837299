using System;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

[DataContract]
public class ProtectRuleSampleTimestamp
{
    /// <summary>
    /// Start defaults to the current UTC time, and elapsed defaults to zero.
    /// </summary>
    public ProtectRuleSampleTimestamp()
    {
    }

    public ProtectRuleSampleTimestamp(DateTime startTime)
    {
        Start = startTime;
        ElapsedMilliseconds = 0;
    }

    /// <summary>
    /// A negative elapsedMs is allowed and means the request was blocked before processing
    /// finished.
    /// </summary>
    public ProtectRuleSampleTimestamp(DateTime startTime, long elapsedMs)
    {
        Start = startTime;
        ElapsedMilliseconds = elapsedMs;
    }

    /// <summary>
    /// Gets or sets time that the event was detected.
    /// </summary>
    [DataMember(Name = "start")]
    public DateTime Start { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets processing time in milliseconds.  If less than zero, it indicates that the attack was
    /// blocked before processing could complete.
    /// </summary>
    [DataMember(Name = "elapsed")]
    public long ElapsedMilliseconds { get; set; }
}
