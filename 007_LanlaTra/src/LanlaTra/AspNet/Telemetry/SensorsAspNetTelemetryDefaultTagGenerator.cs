/*
 * Supplies a default telemetry tag that records the detected ASP.NET pipeline mode, reading the
 * flag from the injected getter each time tags are created.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry;
using LanlaTra.AspNet.Telemetry.Getters;

namespace LanlaTra.AspNet.Telemetry
{
	/// <summary>
	/// Class to generate sensors asp net telemetry tags
	/// </summary>
	public class SensorsAspNetTelemetryDefaultTagGenerator : ITelemetryDefaultTagGenerator
	{
		public SensorsAspNetTelemetryDefaultTagGenerator(IAspNetPipelineModeGetter aspNetPipelineModeGetter)
		{
			_aspNetPipelineModeGetter = aspNetPipelineModeGetter;
		}

		/// <summary>
		/// Create asp net specific default tags
		/// </summary>
		public Task<IReadOnlyDictionary<string, string>> CreateTags(CancellationToken cancellationToken = default)
		{
			// Nothing is awaited, so an already completed task is returned and the cancellation
			// token is ignored; the tag is IPM under the integrated pipeline and CPM otherwise.
			return Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>
			{
				{ "detectedAspNetPipeline", _aspNetPipelineModeGetter.UsingIntegratedPipeline ? "IPM" : "CPM" }
			});
		}

		private readonly IAspNetPipelineModeGetter _aspNetPipelineModeGetter;
	}
}
