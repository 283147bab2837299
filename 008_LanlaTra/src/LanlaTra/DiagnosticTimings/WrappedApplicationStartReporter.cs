/*
 * Wraps an ApplicationStartReporter so each Send is timed as an ApplicationStartReporter.Send step
 * on the current startup profiler; the step stays open until the awaited send completes, and the
 * settings come back unchanged.
 */
using System.Threading.Tasks;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Startup;

namespace LanlaTra.DiagnosticTimings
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
            using (StartupTelrarioMiniProfiler.Current.Step("ApplicationStartReporter.Send"))
            {
                return await _applicationStartReporter.Send();
            }
        }
    }
}
