using System;

namespace DalteNo
{
    /// <summary>
    /// Represents a debounce action handler that ensures a specified method is invoked only after a defined period of inactivity,
    /// helping to control frequent changes and reduce unnecessary operations.
    /// </summary>
    public interface IDebounceAction : IDisposable
    {
        /// <summary>
        /// Invokes the debounced action, starting the debounce timer if not already running.
        /// </summary>
        void Invoke();
    }
}
