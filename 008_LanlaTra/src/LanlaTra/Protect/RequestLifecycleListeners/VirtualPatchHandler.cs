/*
 * Applies configured virtual patches to each request. Configure builds an evaluator from the app
 * settings. OnRequestStart then checks headers and URL, and OnParameterResolved checks each
 * resolved parameter. Until Configure finds at least one patch, both hooks return at once. A match
 * is logged, recorded as a blocked sample, and ends the request by throwing
 * AttackBlockedException.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.VirtualPatches;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class VirtualPatchHandler : IVirtualPatchHandler
    {
        /// <summary>
        /// This is the rule id under which virtual patch samples are recorded.
        /// </summary>
        private const string RuleId = "virtual-patch";
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(VirtualPatchHandler));
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        private VirtualPatchEvaluator _evaluator;
        private IReadOnlyList<VirtualPatch> _virtualPatches;

        /// <summary>
        /// Patching is on only while Configure has left a non-null evaluator.
        /// </summary>
        private bool Enabled => _evaluator != null;

        public VirtualPatchHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            if (appSettings?.VirtualPatches?.Count > 0)
            {
                // The patches are copied into a new list, so later changes to the settings'
                // collection do not alter the loaded set.
                _virtualPatches = new List<VirtualPatch>(appSettings.VirtualPatches);
                _evaluator = new VirtualPatchEvaluator(_virtualPatches);
                Logger.Debug(() => $"Virtual patches loaded. Patches: {string.Join(",", _virtualPatches.Select(v => $"'{v.Name}'"))}");
            }
            else
            {
                // Clearing the evaluator is enough to disable both hooks. The previous
                // _virtualPatches list stays in place but is not read while disabled.
                _evaluator = null;
                Logger.Debug(() => "No virtual patches defined.");
            }
        }

        public void OnRequestStart(RequestData request)
        {
            if (!Enabled)
            {
                return;
            }

            var context = request.ProtectContext;
            // The request's protect context receives the patch list before any evaluation.
            // OnParameterResolved makes the same call before its own check.
            var list = _virtualPatches;
            context.PopulateVirtualPatchProgress(list);

            // RaiseVirtualPatchViolation always throws, so the URL is evaluated only when no
            // header matched. At most one violation is raised per call.
            if (_evaluator.TryEvaluateHeaders(request, out var violation))
            {
                RaiseVirtualPatchViolation(request, violation);
            }

            if (_evaluator.TryEvaluateUrl(request, out violation))
            {
                RaiseVirtualPatchViolation(request, violation);
            }
        }

        public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            if (!Enabled)
            {
                return;
            }

            request.ProtectContext.PopulateVirtualPatchProgress(_virtualPatches);

            // Each resolved parameter is evaluated by name together with all of its values in a
            // single check.
            if (_evaluator.TryEvaluateParameter(request, parameterName, parameterValues, out var violation))
            {
                RaiseVirtualPatchViolation(request, violation);
            }
        }

        /// <summary>
        /// This method logs the match, records a blocked sample carrying the patch's Uuid, then
        /// throws AttackBlockedException. The throw is what stops the request, so no caller
        /// continues past it.
        /// </summary>
        private void RaiseVirtualPatchViolation(RequestData request, VirtualPatch patch)
        {
            var message = $"The virtual patch {patch.Name} - {patch.Uuid} was triggered by this request.";
            Logger.Debug(message);
            _protectLogs.LogVirtualPatch(patch.Uuid, message);
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM()
            {
                Details = new JRaw(JsonUtil.SerializeObject(new VirtualPatchDetailsDTM() { Uuid = patch.Uuid })),
                Blocked = true,
                Timestamp = new ProtectRuleSampleTimestamp(System.DateTime.UtcNow)
            };
            // The sample is recorded before the throw, because nothing after the throw runs.
            _sampleRecorder.RecordSample(request, RuleId, sample, RuleAttackResult.BlockedOnEntry);
            throw new AttackBlockedException(message);
        }
    }
}
