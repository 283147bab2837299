/*
 * Decorates the sensors initializer so that its Initialize call is timed as a named startup
 * profiler step, returning the inner result unchanged.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using DalteNo;
  using DalteNo.DiagnosticTimings;
  using StackExchange.Profiling;
  using LanlaTra.Startup;

  public class WrappedSensorsInitializer : ISensorsInitializer
  {
    private readonly SensorsInitializer _sensorsInitializer;

    public WrappedSensorsInitializer(SensorsInitializer sensorsInitializer)
    {
      _sensorsInitializer = sensorsInitializer;
    }

    public bool Initialize()
    {
      using var timing = StartupTelrarioMiniProfiler.Current.Step(nameof(SensorsInitializer) + "." + nameof(Initialize));
      return _sensorsInitializer.Initialize();
    }
  }
}
