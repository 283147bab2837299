using System;

namespace LanlaTra.Instrumentation.Profiler
{
    /// <summary>
    /// The delegate type T must match the native export's signature; a mismatch makes calls through
    /// it fail at run time.
    /// </summary>
    public interface IExportsHelper
    {
        /// <summary>
        /// Uses reflection to grab a method export pointer with a specified delegate.
        /// </summary>
        /// <typeparam name="T">The delegate that's returned</typeparam>
        /// <param name="modulePath">The fully pathed module that contains the function</param>
        /// <param name="methodName">The name of the delegate field</param>
        /// <returns>The delegate for the named method.</returns>
        T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate;
                
    }
}
