using System;

namespace DalteNo
{
    /// <summary>
    /// Creates instances of DebounceAction.
    /// </summary>
    public interface IDebounceFactory
    {
        /// <summary>
        /// Creates a <see cref="IDebounceAction"/> that calls the provided action after the 
        /// specified interval of inactivity. Each call to <see cref="DebounceAction.Invoke"/> 
        /// resets the timer, ensuring that the action is executed only once after a period of 
        /// inactivity.
        /// </summary>
        /// <param name="action">The action to execute after the debounce period.</param>
        /// <param name="timeoutMs">The debounce interval in milliseconds. Default is 2000ms.</param>
        /// <returns>An instance of <see cref="IDebounceAction"/> encapsulating the debounce 
        /// logic for the specified action.</returns>
        DebounceAction Create(Action action, int timeoutMs = 2000);
    }
}
