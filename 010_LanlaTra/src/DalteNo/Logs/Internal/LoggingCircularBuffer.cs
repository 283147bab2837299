using System.Collections.Generic;

namespace DalteNo.Logs.Internal
{
    /// <summary>
    /// Keeps the most recent log messages in memory, dropping the oldest once it holds
    /// <see cref="Capacity"/> of them; shared between the targets that write to it.
    /// </summary>
    public class LoggingCircularBuffer
    {
        public const int Capacity = 1000;

        private readonly Queue<string> _messages = new Queue<string>(Capacity);
        private readonly object _lock = new object();

        public void Add(string message)
        {
            lock (_lock)
            {
                if (_messages.Count == Capacity)
                {
                    _messages.Dequeue();
                }

                _messages.Enqueue(message);
            }
        }

        public string[] ToArray()
        {
            lock (_lock)
            {
                return _messages.ToArray();
            }
        }
    }
}
