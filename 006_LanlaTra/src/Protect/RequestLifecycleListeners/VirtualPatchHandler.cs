using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.VirtualPatches;
using LanlaTra.Sensors.Loggers.Protect;
using NLog;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Intermediary between requests and individual protection rules
    /// </summary>
    public class VirtualPatchHandler : IVirtualPatchHandler
    {
        private const string RuleId = "virtual-patch";
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;
        // True when virtual patching has been configured (see Configure below)
        private bool Enabled => _evaluator != null;
        // Not null only when application start contains virtual patches in its response
        private IReadOnlyList<VirtualPatch> _virtualPatches;
        private VirtualPatchEvaluator _evaluator;

        public VirtualPatchHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // NOTE: this currently lives here because virtual patching is a single sample rule
            if (appSettings?.VirtualPatches?.Count > 0)
            {
                _virtualPatches = new List<VirtualPatch>(appSettings.VirtualPatches);
                _evaluator = new VirtualPatchEvaluator(_virtualPatches);
                Logging.GlobalLogger.Debug(() => $"{nameof(VirtualPatchEvaluator)}: {_virtualPatches.Count} virtual patches loaded. Patches: {string.Join(",", _virtualPatches.Select(v => $"'{v.Name}'"))}");
            }
            else
            {
                _evaluator = null;
                Logging.GlobalLogger.Debug(() => $"{nameof(VirtualPatchEvaluator)}: No virtual patches defined.");
            }
        }

        /// <summary>
        /// Called when a new request has been received by the application. Parameters will not be resolved at this stage.
        /// </summary>
        /// <param name="request">Contains all known request data</param>
        public void OnRequestStart(RequestData request)
        {
            if (!Enabled)
            {
                return;
            }

            // Create the virtual patch progress the first time (i.e. for the initial request)
            request.ProtectContext.PopulateVirtualPatchProgress(_virtualPatches);

            // Check for virtual patches that do not involve parameters and raise if triggered
            if (_evaluator.TryEvaluateHeaders(request, out var matchingVirtualPatch))
            {
                RaiseVirtualPatchViolation(request, matchingVirtualPatch);
            }

            if (_evaluator.TryEvaluateUrl(request, out matchingVirtualPatch))
            {
                RaiseVirtualPatchViolation(request, matchingVirtualPatch);
            }
        }

        /// <summary>
        /// Called when request parameter values are created.
        /// The request start notification will have preceded this.
        /// </summary>
        /// <param name="request">Contains all known request data</param>
        /// <param name="parameterName">The name of the new parameter value(s)</param>
        /// <param name="parameterValues">The new parameter value(s)</param>
        public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            if (!Enabled)
            {
                return;
            }

            // Create the virtual patch progress the first time (i.e. for the initial request, if no parameters in headers and url)
            request.ProtectContext.PopulateVirtualPatchProgress(_virtualPatches);

            // Check for a matching virtual patch and raise if triggered
            if (_evaluator.TryEvaluateParameter(request, parameterName, parameterValues, out var matchingVirtualPatch))
            {
                RaiseVirtualPatchViolation(request, matchingVirtualPatch);
            }
        }

        private void RaiseVirtualPatchViolation(RequestData request, VirtualPatch patch)
        {
            var message = $"The virtual patch {patch.Name} - {patch.Uuid} was triggered by this request.";
            _protectLogs.LogVirtualPatch(patch.Uuid, message);
            Logging.GlobalLogger.Debug(message);
            var sample = new ProtectRuleSampleDTM
            {
                Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(new VirtualPatchDetailsDTM { Uuid = patch.Uuid })),
                Blocked = true,
                Timestamp = new ProtectRuleSampleTimestamp(System.DateTime.UtcNow)
            };

            _sampleRecorder.RecordSample(request, RuleId, sample, RuleAttackResult.Blocked, false);

            throw new AttackBlockedException(message);
        }
    }
}
