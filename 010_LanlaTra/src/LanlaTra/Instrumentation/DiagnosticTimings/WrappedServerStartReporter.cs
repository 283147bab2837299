/*
 * Decorates the server start reporter so that the asynchronous Send is timed as a startup profiler
 * step and returns the inner reporter's feature configuration.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
  using System.Threading.Tasks;

  using DalteNo;
  using DalteNo.DiagnosticTimings;
  using DalteNo.TeamServerMessages;
  using LanlaTra.Startup;
  using StackExchange.Profiling;

  public class WrappedServerStartReporter : IServerStartReporter
  {
    private readonly ServerStartReporter _serverStartReporter;

    public WrappedServerStartReporter(ServerStartReporter serverStartReporter)
    {
      _serverStartReporter = serverStartReporter;
    }

    public async Task<ServerFeatureConfig> Send()
    {
      // Because the result is awaited here, the step stays open until the send completes, not
      // merely until it starts.
      using var timing = StartupTelrarioMiniProfiler.Current.Step(nameof(ServerStartReporter) + "." + nameof(Send));
      return await _serverStartReporter.Send();
    }
  }
}
