namespace DalteNo.TrayMessages
{
    /// <summary>
    /// An interface representing a tray message that is serialized between processes over a named pipe.
    /// </summary>
    public interface ITrayMessage
    {
        /// <summary>
        /// Represents the <see cref="Message{T}.Type"/> property that is deserialized when passed between
        /// the tray application and the Telrario .NET Profiler.
        /// </summary>
        TrayMessageType Type { get; }

        /// <summary>
        /// Represents the <see cref="Message{T}.Payload"/> property that is passed between the tray application
        /// and the Telrario .NET Profiler.
        /// </summary>
        ITrayMessagePayload Payload { get; }
    }
}
