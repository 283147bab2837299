using LanlaTraNetFramework.Framework;

namespace LanlaTra.AspNet.Telemetry.Getters
{
	/// <summary>
	/// Class to get value of pipeline mode, integrated mode or classic mode
	/// </summary>
	public class AspNetPipelineModeGetter : IAspNetPipelineModeGetter
	{
		/// <summary>
		/// Return if pipeline mode is integrated mode
		/// </summary>
		public bool UsingIntegratedPipeline { get; }

		/// <summary>
		/// The mode is read once at construction and never refreshed.
		/// </summary>
		public AspNetPipelineModeGetter(IHttpRuntime httpRuntime)
		{
			UsingIntegratedPipeline = httpRuntime.UsingIntegratedPipeline;
		}
	}
}
