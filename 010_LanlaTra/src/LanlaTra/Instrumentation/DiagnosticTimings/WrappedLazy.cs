/*
 * Wraps a Lazy<T> so that each read of Value runs inside a startup profiler step named after T,
 * for example Foo.Lazy.Value. The step is opened on every read, including reads after the value
 * has already been created.
 */
using System;
using DalteNo.DiagnosticTimings;
using StackExchange.Profiling;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    #nullable enable
    public class WrappedLazy<T>
    {
        private readonly Lazy<T> _wrappedLazy;

        public WrappedLazy(Lazy<T> wrappedLazy)
        {
            _wrappedLazy = wrappedLazy;
        }

        public T Value
        {
            get
            {
                using (StartupTelrarioMiniProfiler.Current.Step(typeof(T).Name + ".Lazy.Value"))
                {
                    return _wrappedLazy.Value;
                }
            }
        }
    }
}
