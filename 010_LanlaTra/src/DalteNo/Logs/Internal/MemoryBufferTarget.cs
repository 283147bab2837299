using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal
{
	/// <summary>
	/// Writes log messages to an in-memory buffer.
	/// </summary>
	public class MemoryBufferTarget : Target
	{
		/// <summary>
		/// The queue of buffered messages.
		/// </summary>
		private readonly ConcurrentQueue<LogEventInfo> _messages = new ConcurrentQueue<LogEventInfo>();

		/// <summary>
		/// Gets or sets a maximum allowable size of the buffer.
		/// If the number of cached log messages hits the max, no new messages
		/// will be appended to the buffer.
		/// </summary>
		/// <remarks>Buffer is only cleared when <see cref="TakeMessages"/> is called.</remarks>
		public int MaxMessageCount { get; set; } = 10000;

		/// <summary>
		/// Gets the current count of buffered messages.
		/// </summary>
		public int MessageCount => _messages.Count;

		/// <summary>
		/// Gets the current count of messages that were dropped because the
		/// <see cref="MaxMessageCount"/> was exceeded.
		/// </summary>
		public int DroppedMessageCount { get; private set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryBufferTarget" /> class.
		/// </summary>
		public MemoryBufferTarget()
		{
			// Enables NLog's reuse of internal render buffers for this target.
			OptimizeBufferReuse = true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MemoryBufferTarget" /> class.
		/// </summary>
		/// <param name="name">Name of the target.</param>
		public MemoryBufferTarget(string name) : this()
		{
			Name = name;
		}

		/// <inheritdoc />
		protected override void Write(LogEventInfo logEvent)
		{
			WriteCore(logEvent);
		}

		/// <summary>
		/// Writes the message into the cache, if we still have room.
		/// </summary>
		public void WriteCore(LogEventInfo logEvent)
		{
			// Once the queue reaches the maximum, for example 10000 of 10000, each further event
			// is counted as dropped rather than queued.
			if (_messages.Count >= MaxMessageCount)
			{
				DroppedMessageCount++;
				return;
			}

			_messages.Enqueue(logEvent);
		}

		/// <summary>
		/// Gets copy of all messages buffered in the <see cref="MemoryBufferTarget"/> and clears the buffer.
		/// </summary>
		/// <param name="droppedMessages">This'll be populated with the count of messages that were dropped, if any.</param>
		/// <returns>Log messages that were captured in the memory buffer (if any).</returns>
		public IReadOnlyList<LogEventInfo> TakeMessages(out int droppedMessages)
		{
			// The dropped count is read before the queue is drained and is not reset here, so it
			// is a running total.
			var dropped = DroppedMessageCount;
			// The count is only a capacity hint; events enqueued during the drain are also taken.
			var buffer = new List<LogEventInfo>(_messages.Count);
			// Dequeuing one item at a time leaves the queue empty without needing a lock, even
			// while other threads keep writing to it.
			while (_messages.TryDequeue(out var message))
			{
				buffer.Add(message);
			}

			droppedMessages = dropped;
			return buffer;
		}
	}
}
