/*
 * Exposes one read-only flag telling whether the integrated pipeline is in use.
 */
namespace LanlaTra.AspNet.Telemetry.Getters
{
    public interface IAspNetPipelineModeGetter
    {
        bool UsingIntegratedPipeline { get; }
    }
}
