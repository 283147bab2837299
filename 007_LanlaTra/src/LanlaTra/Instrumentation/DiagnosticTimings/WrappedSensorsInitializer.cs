/*
 * Times SensorsInitializer.Initialize as a step on the current startup profiler and returns its
 * result unchanged.
 */
using DalteNo.DiagnosticTimings;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedSensorsInitializer: ISensorsInitializer
    {
        private readonly SensorsInitializer _sensorsInitializer;

        public WrappedSensorsInitializer(SensorsInitializer sensorsInitializer)
        {
            _sensorsInitializer = sensorsInitializer;
        }

        public bool Initialize()
        {
            using (StartupTelrarioMiniProfiler.Current.Step("SensorsInitializer.Initialize"))
            {
                // The step is disposed after Initialize returns, so its duration covers the full
                // initialization.
                return _sensorsInitializer.Initialize();
            }
        }
    }
}
