/*
 * Decorates the application start reporter so each Send runs inside a startup profiler step named
 * ApplicationStartReporter.Send. The step is disposed only after the awaited send completes or
 * throws, so its timing spans the whole asynchronous call.
 */
using System.Threading.Tasks;
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages.AppCreate;
using StackExchange.Profiling;

namespace LanlaTra.Startup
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
            using (StartupTelrarioMiniProfiler.Current.Step(nameof(ApplicationStartReporter) + "." + nameof(Send)))
            {
                return await _applicationStartReporter.Send();
            }
        }
    }
}
