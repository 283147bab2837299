/*
 * Builds ITelemetryClient instances on demand through a single parameterless Create call.
 */
namespace DalteNo.Telemetry.Clients
{
	public interface ITelemetryClientFactory
	{
		ITelemetryClient Create();
	}
}
