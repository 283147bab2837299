/*
 * Runs the application start report inside a startup profiler step named after the wrapped call,
 * so its time appears in startup timings. When no startup profiler is current, the using target is
 * null and the send runs untimed.
 */
using System.Threading.Tasks;
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedApplicationStartReporter : IApplicationStartReporter
    {
        private readonly ApplicationStartReporter _applicationStartReporter;

        public WrappedApplicationStartReporter(ApplicationStartReporter applicationStartReporter)
        {
            _applicationStartReporter = applicationStartReporter;
        }

        public async Task<AppCreationSettings> Send()
        {
            using (StartupTelrarioMiniProfiler.Current?.Step("ApplicationStartReporter.Send"))
            {
                return await _applicationStartReporter.Send();
            }
        }
    }
}
