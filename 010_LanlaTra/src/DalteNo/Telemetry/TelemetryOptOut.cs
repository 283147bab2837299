using System;
using DalteNo.Wrappers;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Opt-out is active when TELRARIO_AGENT_TELEMETRY_OPTOUT (or the older
    /// TELRARIO_DOTNET_TELEMETRY_OPTOUT) is set to '1' or 'true', as the agent's log messages tell.
    /// </summary>
    public class TelemetryOptOut : ITelemetryOptOut
    {
        private readonly IEnvironmentWrap _environmentWrap;

        public TelemetryOptOut(IEnvironmentWrap environmentWrap)
        {
            _environmentWrap = environmentWrap;
        }

        public bool IsOptOutActive()
        {
            return IsSet("TELRARIO_AGENT_TELEMETRY_OPTOUT") || IsSet("TELRARIO_DOTNET_TELEMETRY_OPTOUT");
        }

        private bool IsSet(string name)
        {
            var value = _environmentWrap.GetEnvironmentVariable(name)?.Trim();
            return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
