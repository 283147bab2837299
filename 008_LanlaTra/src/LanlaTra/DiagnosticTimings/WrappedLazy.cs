/*
 * Each read of Value opens a startup profiler step named after T, such as
 * PolicyProvider.Lazy.Value, so reads after creation are timed too.
 */
using System;

namespace LanlaTra.DiagnosticTimings;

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
            using (StartupTelrarioMiniProfiler.Current.Step($"{typeof(T).Name}.Lazy.Value"))
            {
                return _wrappedLazy.Value;
            }
        }
    }
}
