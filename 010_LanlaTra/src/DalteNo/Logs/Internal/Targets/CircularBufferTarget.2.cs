using NLog;
using NLog.Targets;

namespace DalteNo.Logs.Internal.Targets
{
    /// <summary>
    /// NLog target for logging to an in memory circular buffer
    /// </summary>
    [Target("telrario-circular-buffer-target")]
    public class CircularBufferTarget : Target
    {
        /// <summary>
        /// The buffer comes from the caller and is shared, so messages written here can be read
        /// wherever the same instance is held.
        /// </summary>
        private readonly LoggingCircularBuffer _messageList;

        /// <summary>
        /// Target Name
        /// </summary>
        public const string TargetName = "telrario-circular-buffer-target";
        /// <summary>
        /// Initializes a new instance of the <see cref="CircularBufferTarget"/> class.
        /// </summary>
        public CircularBufferTarget(LoggingCircularBuffer sharedCircularBuffer)
        {
            _messageList = sharedCircularBuffer;
            OptimizeBufferReuse = true;

        }

        /// <summary>
        /// Protected write logic, adds message to circular buffer
        /// </summary>
        /// <param name="logEvent">Log Event Details</param>
        protected override void Write(LogEventInfo logEvent)
        {
            // Only the rendered message text is stored; level, logger name and exception are not
            // kept.
            _messageList.Add(logEvent.FormattedMessage);
        }

    }
}
