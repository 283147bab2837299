/*
 * Keeps up to MaxMessageCount log events in a concurrent queue and counts the events refused once
 * it is full, until TakeMessages drains the queue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets;

public class MemoryBufferTarget : Target
{
    public int MaxMessageCount { get; set; } = 10_000;
    public int MessageCount => _messages.Count;
    public int DroppedMessageCount { get; private set; }

    private readonly ConcurrentQueue<LogEventInfo> _messages = new();

    public MemoryBufferTarget()
    {
        OptimizeBufferReuse = true;
    }

    public MemoryBufferTarget(string name) : this()
    {
        Name = name;
    }

    protected override void Write(LogEventInfo logEvent)
    {
        WriteCore(logEvent);
    }

    public void WriteCore(LogEventInfo logEvent)
    {
        // Once the queue is full, new events are dropped rather than evicting old ones; with the
        // default limit of 10,000, the 10,001st event only increments DroppedMessageCount.
        if (_messages.Count >= MaxMessageCount)
        {
            DroppedMessageCount++;
            return;
        }
        _messages.Enqueue(logEvent);
    }

    /// <summary>
    /// Returns events in the order they were queued. The reported drop count is not reset, so each
    /// call reports the running total since construction.
    /// </summary>
    public IReadOnlyList<LogEventInfo> TakeMessages(out int droppedMessages)
    {
        droppedMessages = DroppedMessageCount;

        var results = new List<LogEventInfo>(_messages.Count);

        while (_messages.TryDequeue(out var logEventInfo))
        {
            results.Add(logEventInfo);
        }
        return results;
    }
}
