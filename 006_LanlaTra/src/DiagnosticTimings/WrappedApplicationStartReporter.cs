/*
 * Forwards Send to the wrapped reporter inside a profiler step that bypasses the config-gated
 * factories. The step is disposed only after the awaited send completes, so it spans the whole
 * call.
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
			using var _ = TelrarioMiniProfiler.Current.Step("ApplicationStartReporter.Send");

			return await _applicationStartReporter.Send();
		}
	}
}
