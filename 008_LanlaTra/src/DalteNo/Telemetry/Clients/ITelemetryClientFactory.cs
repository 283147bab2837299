/*
 * Factory that hands out ITelemetryClient instances through Create.
 */
using DalteNo.Services.RateLimiters;
using DalteNo.Telemetry.Services;
using DalteNo.Telemetry.Services.Exceptions;
using DalteNo.Telemetry.Services.Metrics;

namespace DalteNo.Telemetry.Clients
{
    public interface ITelemetryClientFactory
    {
        ITelemetryClient Create();
    }
}
