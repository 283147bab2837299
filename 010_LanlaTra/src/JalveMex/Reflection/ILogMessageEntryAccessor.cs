using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a managed only TLogMessageEntry type.
    /// </summary>
    /// <seealso cref="LanlaTra.Utilities.Reflection.IObjectAccessor" />
    public interface ILogMessageEntryAccessor : IObjectAccessor
    {
        /// <summary>
        /// Gets the message contents of a TLogMessageEntry instance.
        /// </summary>
        /// <value>The message.</value>
        string Message { get; }
    }
}
