/*
 * Decorates SensorsInitializer so its Initialize call is timed as a step on the current startup
 * profiler, returning the inner result unchanged.
 */
using DalteNo.DiagnosticTimings;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedSensorsInitializer : ISensorsInitializer
    {
        private readonly SensorsInitializer _sensorsInitializer;

        public WrappedSensorsInitializer(SensorsInitializer sensorsInitializer)
        {
            _sensorsInitializer = sensorsInitializer;
        }

        public bool Initialize()
        {
            // The step is named "SensorsInitializer.Initialize" and closes when the call returns
            // or throws.
            using var step = StartupTelrarioMiniProfiler.Current.Step(nameof(SensorsInitializer) + "." + nameof(Initialize));
            return _sensorsInitializer.Initialize();
        }
    }
}
