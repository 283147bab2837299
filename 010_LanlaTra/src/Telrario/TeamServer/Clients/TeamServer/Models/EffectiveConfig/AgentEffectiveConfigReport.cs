/*
 * Top-level body of the effective-config PUT, pairing the report's creation time with the
 * configuration data.
 */
using Telrario.TeamServer.Clients.TeamServer.Models;
using Newtonsoft.Json;
using System;

namespace Telrario.TeamServer.Clients.TeamServer.Models.EffectiveConfig
{
    public class AgentEffectiveConfigReport
    {
        [JsonProperty("report_create")]
        public required DateTime ReportCreationTime { get; init; }

        [JsonProperty("config")]
        public required AgentEffectiveConfigData EffectiveConfigData { get; init; }

    }
}
