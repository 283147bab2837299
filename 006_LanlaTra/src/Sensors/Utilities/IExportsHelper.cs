using System;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Utilities to help parse exports
    /// </summary>
    public interface IExportsHelper
    {
        /// <summary>
        /// Given a library path to the dll,
        /// and a short name for method (for instance, "GetTechnologyEvent" or "GetInputStreamForAddHeader"),
        /// return a function pointer to it.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="modulePath">path to the module or library</param>
        /// <param name="methodName">name of the method in the module</param>
        /// <returns></returns>
        T GetExportedMethodPointer<T>(string modulePath, string methodName) where T : Delegate;
    }
}
