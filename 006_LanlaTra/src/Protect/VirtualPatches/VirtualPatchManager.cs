/*
 * Evaluates virtual patches against a request's headers, URL and parameters, and blocks the
 * request once every condition of a patch has matched. SetVirtualPatches copies the patch list and
 * splits it by condition type; it has to run before any Evaluate method, because those lists are
 * null until then. Each request keeps per-patch progress in its ProtectContext, set up by
 * EnsureVirtualPatchProgress. Each matched condition is removed from that progress, and the first
 * failed one drops the patch's progress for the request. Completing a patch logs it, records a
 * blocked-at-perimeter sample, stores the block exception on the context and throws it.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Protect.VirtualPatches
{
    public class VirtualPatchManager
    {
        /// <summary>
        /// Every virtual patch records its samples under this one rule id, so all patches share one
        /// per-rule entry in ProtectSampleRecorder.
        /// </summary>
        private const string RuleId = "virtual-patch";
        /// <summary>
        /// Returned for null or empty input and reused as all three partition lists when there are
        /// no patches, so no list is allocated in that case.
        /// </summary>
        private static readonly List<VirtualPatch> _emptyList = new List<VirtualPatch>();
        private List<VirtualPatch> _virtualPatches;
        private List<VirtualPatch> _patchesWithHeaderConditions;
        private List<VirtualPatch> _patchesWithUrlConditions;
        private List<VirtualPatch> _patchesWithParameterConditions;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IProtectLogsManager _protectLogs;

        public VirtualPatchManager(
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs)
        {
            _sampleRecorder = sampleRecorder;
            _protectLogs = protectLogs;
        }

        public void SetVirtualPatches(IList<VirtualPatch> virtualPatches)
        {
            // A new list is built from the input, so the stored patches are a separate list from
            // the caller's.
            _virtualPatches = GetVirtualPatches(virtualPatches);

            // Partitions by condition type; a patch with, say, both header and URL conditions
            // lands in both lists, and each evaluation pass removes only its own kind of condition
            // from the shared progress.
            if (_virtualPatches.Count > 0)
            {
                _patchesWithHeaderConditions = _virtualPatches.FindAll(_ => _.Headers?.Count > 0);
                _patchesWithUrlConditions = _virtualPatches.FindAll(_ => _.Urls?.Count > 0);
                _patchesWithParameterConditions = _virtualPatches.FindAll(_ => _.Parameters?.Count > 0);

                HasHeaderVirtualPatches = _patchesWithHeaderConditions.Count > 0;
                HasUrlVirtualPatches = _patchesWithUrlConditions.Count > 0;
                HasParameterVirtualPatches = _patchesWithParameterConditions.Count > 0;
            }
            else
            {
                _patchesWithHeaderConditions = _emptyList;
                _patchesWithUrlConditions = _emptyList;
                _patchesWithParameterConditions = _emptyList;

                HasHeaderVirtualPatches = false;
                HasUrlVirtualPatches = false;
                HasParameterVirtualPatches = false;
            }
        }

        private List<VirtualPatch> GetVirtualPatches(IList<VirtualPatch> virtualPatches)
        {
            if (virtualPatches == null || virtualPatches.Count == 0)
            {
                return _emptyList;
            }

            return new List<VirtualPatch>(virtualPatches);
        }

        public bool HasHeaderVirtualPatches { get; private set; }
        public bool HasParameterVirtualPatches { get; private set; }
        public bool HasUrlVirtualPatches { get; private set; }

        public void EvaluateHeaders(RequestContext request)
        {
            for (int i = 0; i < _patchesWithHeaderConditions.Count; i++)
            {
                var patch = _patchesWithHeaderConditions[i];
                // A null progress skips the patch entirely for this pass.
                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);
                if (progress != null)
                {
                    for (int j = 0; j < patch.Headers.Count; j++)
                    {
                        var condition = patch.Headers[j];
                        var headerValue = request.GetHeaderValue(condition.Name);
                        // A missing or empty header neither matches nor fails, so its condition
                        // stays pending and this pass cannot complete the patch through it.
                        if (!string.IsNullOrEmpty(headerValue))
                        {
                            var matched = condition.Evaluate(headerValue);
                            UpdateProgressState(progress, request, patch, condition, headerValue, matched);
                            // The failed condition has already dropped the patch's progress in
                            // UpdateProgressState, so checking its remaining headers would serve
                            // no purpose.
                            if (!matched)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void EvaluateUrl(RequestContext request)
        {
            // Every URL condition of every patch is tested against the same full request Uri.
            var requestUrlToTest = request.Uri;
            for (int i = 0; i < _patchesWithUrlConditions.Count; i++)
            {
                var patch = _patchesWithUrlConditions[i];
                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);
                if (progress != null)
                {
                    for (int j = 0; j < patch.Urls.Count; j++)
                    {
                        var condition = patch.Urls[j];
                        var matched = condition.Evaluate(requestUrlToTest);
                        UpdateProgressState(progress, request, patch, condition, requestUrlToTest, matched);
                        if (!matched)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: a patch with conditions on "id" and "q" receives "id" with values ["1","2"]. If
        /// "1" matches, the id condition is removed; if "2" then fails, the progress is dropped and
        /// ruledOut stops the remaining conditions.
        /// </summary>
        public void EvaluateParameter(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            for (int i = 0; i < _patchesWithParameterConditions.Count; i++)
            {
                var patch = _patchesWithParameterConditions[i];
                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);
                if (progress != null)
                {
                    bool ruledOut = false;
                    for (int j = 0; j < patch.Parameters.Count && !ruledOut; j++)
                    {
                        var condition = patch.Parameters[j];
                        // Conditions on other parameter names are skipped, so a call for one
                        // parameter never fails a patch because of another parameter's condition.
                        if (condition.Name != parameterName)
                        {
                            continue;
                        }
    
                        // One value that fails drops the patch's progress, so no later value is
                        // tested.
                        for (int k = 0; k < parameterValues.Count; k++)
                        {
                            var parameterValue = parameterValues[k];
                            var matched = condition.Evaluate(parameterValue);
                            UpdateProgressState(progress, request, patch, condition, parameterValue, matched);
                            if (!matched)
                            {
                                ruledOut = true;
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: a patch with one header condition and one URL condition. The header match
        /// leaves one condition pending, the URL match empties the progress, and the request is
        /// blocked by the exception thrown here.
        /// </summary>
        private void UpdateProgressState(ConditionMatchingProgress progress, RequestContext request, VirtualPatch patch, VirtualPatchCondition condition, string value, bool matched)
        {
            if (matched)
            {
                progress.RemoveCondition(condition);
                if (!progress.HasMoreConditions)
                {
                    // The per-request log line is built only when debug logging asks for it; the
                    // CEF-side record goes through LogVirtualPatch below.
                    Logging.LogDebug(() => $"Virtual Patch [{patch.Uuid}] - {patch.Name}: {condition.Input} condition hit for {request.Uri} on input {condition.Input}, value {value}");

                    var message = "The virtual patch " + patch.Name + " - " + patch.Uuid + " was triggered by this request.";

                    _protectLogs.LogVirtualPatch(patch.Uuid, message);
                    var sample = new ProtectRuleSampleDTM
                    {
                        Details = new JRaw(JsonUtil.SerializeObject(new VirtualPatchDetailsDTM { Uuid = patch.Uuid })),
                        Blocked = true,
                        Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow)
                    };

                    // logToCef is false because LogVirtualPatch already logged this event. Request
                    // and Stack are left null, so RecordSample fills them in, and it keeps Blocked
                    // true for this result.
                    _sampleRecorder.RecordSample(request, RuleId, sample, RuleAttackResult.ExploitBlockedAtPerimeter,
                        false);

                    var exception = new AttackBlockedException(message);
                    // Stored before throwing so that ProtectManager.OnRequestStart rethrows the
                    // same exception if it runs again for this context.
                    request.ProtectContext.PendingBlockException = exception;

                    throw exception;
                }
            }
            else
            {
                // One failed condition drops the whole patch's progress for this request, whatever
                // conditions it had already matched.
                request.ProtectContext.RemoveVirtualPatchProgress(patch.Name);
            }
        }

        public void EnsureVirtualPatchProgress(RequestContext request)
        {
            // Hands the full stored list, possibly the shared empty list, to the context so it can
            // hold per-patch progress for this request.
            request.ProtectContext.EnsureVirtualPatchProgress(_virtualPatches);
        }
    }
}
