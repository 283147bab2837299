/*
 * Times the asynchronous ServerStartReporter.Send as a startup profiler step and passes the
 * returned feature configuration through.
 */
using System.Threading.Tasks;
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedServerStartReporter: IServerStartReporter
    {
        private readonly ServerStartReporter _serverStartReporter;

        public WrappedServerStartReporter(ServerStartReporter serverStartReporter)
        {
            _serverStartReporter = serverStartReporter;
        }

        public async Task<ServerFeatureConfig> Send()
        {
            using (StartupTelrarioMiniProfiler.Current.Step("ServerStartReporter.Send"))
            {
                // Awaiting inside the using keeps the step open until the send completes, not
                // merely until the task is created.
                return await _serverStartReporter.Send();
            }
        }
    }
}
