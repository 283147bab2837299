/*
 * An NLog target that forwards every event it receives to a LoggingCircularBuffer supplied by the
 * caller; the target itself keeps no events.
 */
using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    public class CircularBufferTarget : Target
    {
        private readonly LoggingCircularBuffer _buffer;

        public CircularBufferTarget(LoggingCircularBuffer buffer)
        {
            _buffer = buffer;
            // Lets NLog reuse its internal render buffers for this target.
            OptimizeBufferReuse = true;
        }

        public CircularBufferTarget(string name, LoggingCircularBuffer buffer) : this(buffer) => Name = name;
        
        protected override void Write(LogEventInfo logEvent) => _buffer.Write(logEvent);
    }
}
