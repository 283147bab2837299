/*
 * Decorates ServerStartReporter so sending the server-start report is timed as a step on the
 * current startup profiler.
 */
using DalteNo.Processing;
using DalteNo.TeamServerMessages;
using System.Threading.Tasks;
using DalteNo.DiagnosticTimings;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedServerStartReporter : IServerStartReporter
    {
        private readonly ServerStartReporter _serverStartReporter;

        public WrappedServerStartReporter(ServerStartReporter serverStartReporter)
        {
            _serverStartReporter = serverStartReporter;
        }

        public async Task<ServerFeatureConfig> Send()
        {
            using var step = StartupTelrarioMiniProfiler.Current.Step(nameof(ServerStartReporter) + "." + nameof(Send));
            // Awaiting inside the using keeps the step open until the send task completes, not
            // just until it is returned, so the timing covers the whole asynchronous send.
            return await _serverStartReporter.Send();
        }
    }
}
