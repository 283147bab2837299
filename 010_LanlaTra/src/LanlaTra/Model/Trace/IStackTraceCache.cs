using System.Collections.Generic;

namespace LanlaTra.Model.Trace
{
    /// <summary>
    /// The resolved stack trace of the current call, cached by the stack's key.
    /// </summary>
    public interface IStackTraceCache
    {
        IReadOnlyList<string> GetStackTrace();
    }
}
