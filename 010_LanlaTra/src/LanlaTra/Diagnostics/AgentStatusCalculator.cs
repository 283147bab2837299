/*
 * Builds a status report for the agent from three sources: configuration issues from the issue
 * cache, the application status held by the sensors environment, and the effective configuration.
 * GetStatus maps the application status to an agent status and an optional reason, and appends
 * that reason to the issues. It then turns the effective configuration into a per-key map plus the
 * list of YAML sources used. The analysis decider is wrapped in a Lazy, so it is called at most
 * once per instance and only when the environment reports the application as archived. Disposing
 * the calculator disposes the effective configuration calculator it was given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.SensorsMessages;
using LanlaTra.Ipc.Sdk.Models;
using LanlaTra.Startup;
using LanlaTra.Startup.Platform;
using MetadataAgentStatus = LanlaTra.Ipc.Sdk.Models.V1MetadataAgentStatus;
using ApplicationStatus = DalteNo.SensorsMessages.ApplicationStatus;

namespace LanlaTra.Diagnostics
{
    /// <summary>
    /// Calculates agent status.
    /// </summary>
    public class AgentStatusCalculator : IDisposable
    {
        private readonly IConfigIssueCache _configIssueCache;
        private readonly EffectiveConfigurationCalculator _effectiveConfigurationCalculator;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        /// <summary>
        /// Deferred result of the analysis decider; it is read only inside the archived check in
        /// GetStatus and is cached after the first read.
        /// </summary>
        private readonly Lazy<ApplicationStatus> _applicationStatus;

        public AgentStatusCalculator(
            IConfigIssueCache configIssueCache,
            EffectiveConfigurationCalculator effectiveConfigurationCalculator,
            ISensorsEnvironment sensorsEnvironment,
            IAppAnalysisDecider appAnalysisDecider)
        {
            _configIssueCache = configIssueCache;
            _effectiveConfigurationCalculator = effectiveConfigurationCalculator;
            _sensorsEnvironment = sensorsEnvironment;
            _applicationStatus = new Lazy<ApplicationStatus>(() =>
                appAnalysisDecider.ShouldApplicationBeAnalyzed());
        }

        /// <summary>
        /// Pairs the agent status with an optional reason; a null reason adds nothing to the
        /// reported issues.
        /// </summary>
        [ExcludeFromCodeCoverage] // Hard to guarantee coverage given operating systems, platforms, and other runtime specifics
        private record AgentStatusWithReason(
            MetadataAgentStatus Status, string? ErrorReason = null);

        /// <summary>
        /// Gets a report on the agent's current status
        /// </summary>
        /// <returns>An <see cref="AgentStatusReport"/> with the findings.</returns>
        public AgentStatusReport GetStatus()
        {
            string? archivedReason = null;

            var issues = _configIssueCache.GetConfigIssues();

            // Default reason for an archived application; it is replaced below when the decider
            // also says Archived, and the short-circuit && means the decider is consulted only
            // once the environment status is already Archived.
            archivedReason = "The application was archived in the Telrario UI and will be ignored.";

            if (_sensorsEnvironment.AppInfo.Status == ApplicationStatus.Archived &&
                _applicationStatus.Value == ApplicationStatus.Archived)
            {
                archivedReason = "The application was archived due to allowlisting/denylisting filtering";
            }

            // Unreported gives Degraded with no reason, and the failure statuses give Faulted with
            // a fixed message. ShouldBeAnalyzed gives Online unless the cache returned any issue,
            // in which case it gives Degraded; any other value throws.
            var statusWithReason = _sensorsEnvironment.AppInfo.Status switch
            {
                ApplicationStatus.Unreported => new AgentStatusWithReason(MetadataAgentStatus.Degraded),
                ApplicationStatus.Archived => new AgentStatusWithReason(
                    MetadataAgentStatus.Archived,
                    archivedReason),
                ApplicationStatus.AppCreateFailed => new AgentStatusWithReason(
                    MetadataAgentStatus.Faulted,
                    "Failed to communicate with the Telrario UI (App Create failed)."),
                ApplicationStatus.ServerStartFailed => new AgentStatusWithReason(
                    MetadataAgentStatus.Faulted,
                    "Failed to communicate with the Telrario UI (Server Start failed)."),
                ApplicationStatus.MetadataError => new AgentStatusWithReason(
                    MetadataAgentStatus.Faulted,
                    "Failed to communicate with the Telrario UI (Metadata error)."),
                ApplicationStatus.Error => new AgentStatusWithReason(
                    MetadataAgentStatus.Faulted,
                    "An unknown error occurred while starting. Check the log for more information."),
                ApplicationStatus.ShouldBeAnalyzed =>
                    new AgentStatusWithReason(
                        issues.Any()
                            ? MetadataAgentStatus.Degraded
                            : MetadataAgentStatus.Online),
                _ => throw new ArgumentOutOfRangeException(),
            };

            if (statusWithReason.ErrorReason != null)
            {
                // Builds a new list holding the cached issues followed by the reason, instead of
                // adding to the collection the cache returned.
                issues = new List<string>(issues)
                {
                    statusWithReason.ErrorReason
                };
            }

            var effectiveConfig = _effectiveConfigurationCalculator.GetEffectiveConfiguration();

            // Distinct metadata of entries from the provider named yaml-config, reported as the
            // YAML file paths; entries with null metadata are dropped.
            var configsUsed =
                effectiveConfig
                    .Where(x => x.ProviderFriendlyName == "yaml-config")
                    .Where(x => x.ProviderFriendlyMetadata is not null)
                    .Select(x => x.ProviderFriendlyMetadata!)
                    .Distinct()
                    .ToList();

            var effectiveConfigMap = effectiveConfig
                .GroupBy(x => x.Key)
                .ToDictionary(
                    x => x.Key,
                    x =>
                    {
                        // When several entries share a key, the first in the order returned by the
                        // effective configuration calculator wins; for example, two entries for
                        // one key from different providers yield only the source and value of the
                        // earlier one.
                        var e = x.First();

                        return new V1MetadataResponseEffectiveConfigValueContent
                        {
                            Redacted = e.Redacted,
                            Source = e.ProviderFriendlyName,
                            Value = e.ResponseValue,
                            Metadata = e.ProviderFriendlyMetadata,
                        };
                    });

            return new AgentStatusReport(
                statusWithReason.Status,
                new MetadataResponseEffectiveConfigState
                {
                    Issues = issues,
                    State = effectiveConfigMap,
                    YamlFilePaths = configsUsed,
                });
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _effectiveConfigurationCalculator.Dispose();
        }
    }

    /// <summary>
    /// Contains the collected agent status.
    /// </summary>
    /// <param name="Status">Status of the agent/overall.</param>
    /// <param name="ConfigState">Configuration/issues.</param>
    [ExcludeFromCodeCoverage] // Hard to guarantee coverage given operating systems, platforms, and other runtime specifics
    public record AgentStatusReport(MetadataAgentStatus Status,
        MetadataResponseEffectiveConfigState ConfigState);
}
