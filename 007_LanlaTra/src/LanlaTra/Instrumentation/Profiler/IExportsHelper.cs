using LanlaTra.Instrumentation.Delegates;
using System;

namespace LanlaTra.Instrumentation.Profiler
{
    /// <summary>
    /// Binds a native export to the delegate type T, for example from the profiler module.
    /// </summary>
    public interface IExportsHelper
    {
        /// <summary>
        /// Returns a pointer to the exported 'methodName'
        /// </summary>
        T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate;
    }
}
