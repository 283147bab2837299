using System;

namespace DalteNo.Telemetry.Services.Exceptions
{
    /// <summary>
    /// This class is used to determine when an OutOfMemoryException
    /// has been detected, then return this as an event indication so
    /// that `IDisposable` objects can dispose in a way that doesn't
    /// allocate memory (which would cause the process to crash).
    /// </summary>
    public class OutOfMemoryDetection
    {

        /// <summary>
        /// A single process-wide instance; once set, the flag is never cleared.
        /// </summary>
        public static OutOfMemoryDetection Current { get; } = new OutOfMemoryDetection();

        public bool HasOutOfMemoryBeenDetected { get; private set; } = false;

        public void OutOfMemoryDetected() => HasOutOfMemoryBeenDetected = true;
    }
}
