/*
 * Decides whether a request matches a virtual patch, whose header, URL and parameter conditions
 * must all be met before the request is blocked. The constructor copies the patch list and builds
 * one sublist per input kind, so a patch with several kinds of condition appears in several
 * sublists. The Has flags let VirtualPatchListener skip kinds with no patches. Per-request
 * progress lives in the request's DefendContext: EnsureVirtualPatchProgress sets it up, and each
 * Evaluate method looks up a patch's progress and runs its conditions. UpdateProgressState then
 * removes met conditions, throws AttackBlockedException once none are left, and drops the patch's
 * progress on a mismatch.
 */
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Sensors.Loggers.Protect;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace LanlaTra.Sensors.Rasp.VirtualPatches
{
    public class VirtualPatchManager
    {
        public const string ruleId = "virtual-patch";

        private List<VirtualPatch> _virtualPatches;
        private List<VirtualPatch> _patchesWithHeaderConditions;
        private List<VirtualPatch> _patchesWithUrlConditions;
        private List<VirtualPatch> _patchesWithParameterConditions;

        private readonly IProtectLogsManager _protectLogs;

        public VirtualPatchManager(IList<VirtualPatch> virtualPatches, IProtectLogsManager protectLogs)
        {
            // Because the list is copied, adding or removing entries in the caller's list
            // afterwards does not change which patches are checked.
            this._virtualPatches = new List<VirtualPatch>(virtualPatches);
            _protectLogs = protectLogs;

            // Null and empty condition lists both count as none, because ?.Count > 0 is false for
            // null.
            this._patchesWithHeaderConditions = _virtualPatches.FindAll(vp => vp.Headers?.Count > 0);
            this._patchesWithUrlConditions = _virtualPatches.FindAll(vp => vp.Urls?.Count > 0);
            this._patchesWithParameterConditions = _virtualPatches.FindAll(vp => vp.Parameters?.Count > 0);

            this.HasHeaderVirtualPatches = _patchesWithHeaderConditions.Count > 0;
            this.HasUrlVirtualPatches = _patchesWithUrlConditions.Count > 0;
            this.HasParameterVirtualPatches = _patchesWithParameterConditions.Count > 0;
        }

        public bool HasHeaderVirtualPatches { get; private set; }
        public bool HasParameterVirtualPatches { get; private set; }
        public bool HasUrlVirtualPatches { get; private set; }

        public void EvaluateHeaders(RequestContext request)
        {
            for(int i = 0; i < _patchesWithHeaderConditions.Count; i++)
            {
                VirtualPatch patch = _patchesWithHeaderConditions[i];
                // A patch is skipped when DefendContext returns no progress object for it on this
                // request.
                ConditionMatchingProgress progress = request.DefendContext.GetProgressForVirtualPatch(patch.Name);
                if(progress != null)
                {
                    for (int j = 0; j < patch.Headers.Count; j++)
                    {
                        VirtualPatchCondition condition = patch.Headers[j];
                        string header = request.GetHeaderValue(condition.Name);
                        // An absent or empty header is skipped without counting as a mismatch, and
                        // its condition stays unmet.
                        if (!string.IsNullOrEmpty(header))
                        {
                            bool matched = condition.Evaluate(header);
                            this.UpdateProgressState(progress, request, patch, condition, header, matched);

                            // After the first mismatch, UpdateProgressState has already called
                            // RemoveVirtualPatchProgress for the patch, and its remaining header
                            // conditions are not checked.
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
            // Each URL condition is tested against request.Uri. Unlike headers, there is no skip
            // for an empty value, so every condition is evaluated until one fails.
            string url = request.Uri;
            for (int i = 0; i < _patchesWithUrlConditions.Count; i++)
            {
                VirtualPatch patch = _patchesWithUrlConditions[i];
                ConditionMatchingProgress progress = request.DefendContext.GetProgressForVirtualPatch(patch.Name);
                if (progress != null)
                {
                    for (int j = 0; j < patch.Urls.Count; j++)
                    {
                        VirtualPatchCondition condition = patch.Urls[j];
                        bool matched = condition.Evaluate(url);
                        this.UpdateProgressState(progress, request, patch, condition, url, matched);

                        if (!matched)
                        {
                            break;
                        }
                    }
                }
            }
        }

        public void EvaluateParameter(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            for (int i = 0; i < _patchesWithParameterConditions.Count; i++)
            {
                VirtualPatch patch = _patchesWithParameterConditions[i];
                ConditionMatchingProgress progress = request.DefendContext.GetProgressForVirtualPatch(patch.Name);
                if (progress != null)
                {
                    // Setting progress to null on a mismatch ends this loop as well as the inner
                    // one, and the scan moves on to the next patch.
                    for (int j = 0; j < patch.Parameters.Count && progress != null; j++)
                    {
                        VirtualPatchCondition condition = patch.Parameters[j];
                        // Only conditions whose Name equals the resolved parameter are tested, and
                        // every value of that parameter must match. The first value that fails
                        // ends checking for this patch.
                        if (condition.Name == parameterName)
                        {
                            for (int k = 0; k < parameterValues.Count; k++)
                            {
                                string value = parameterValues[k];
                                bool matched = condition.Evaluate(value);
                                this.UpdateProgressState(progress, request, patch, condition, value, matched);

                                if (!matched)
                                {
                                    progress = null;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }

        private void UpdateProgressState(ConditionMatchingProgress progress, RequestContext request, VirtualPatch patch, VirtualPatchCondition condition, string value, bool matched)
        {
            if (matched)
            {
                progress.RemoveCondition(condition);

                // Blocking happens on whichever matched condition leaves no more conditions in
                // progress. That can be in any of the three Evaluate methods, depending on the
                // order in which the listener calls them.
                if (!progress.HasMoreConditions)
                {
                    // we've had a match for every condition in this patch, so this request is disallowed
                    Logging.Log(LoggingLevel.Debug, () => $"Virtual Patch [{patch.Uuid}] - {patch.Name}: {condition.Input} condition hit for {request.Uri} on input {condition.Input}, value {value}");
                    string message = "The virtual patch " + patch.Name + " - " + patch.Uuid + " was triggered by this request.";
                    _protectLogs.LogVirtualPatch(patch.Uuid, message);
                    RaspRuleSampleDTM sample = new RaspRuleSampleDTM();
                    sample.Details = new JRaw(JsonUtil.SerializeObject(new DalteNo.TeamServerMessages.Details.VirtualPatchDetailsDTM { Uuid = patch.Uuid }));
                    sample.Blocked = true;
                    sample.Timestamp = new RaspRuleSampleTimestamp(DateTime.UtcNow);
                    RaspManager.Instance.SampleRecorder.RecordSample(VirtualPatchManager.ruleId, sample, RuleAttackResult.BlockedOnEntry, false);
                    AttackBlockedException ex = new AttackBlockedException(message);
                    // The exception is stored on the DefendContext before it is thrown, so the
                    // block is recorded on the request as well as raised to the caller.
                    request.DefendContext.PendingBlockException = ex;
                    throw ex;
                }
            }
            else
            {
                // A mismatch removes the patch's progress and throws nothing; the request goes on
                // to any other checks.
                request.DefendContext.RemoveVirtualPatchProgress(patch.Name);
            }
        }

        public void EnsureVirtualPatchProgress(RequestContext request)
        {
            // The full patch list is passed, not a sublist, so each patch gets tracking whatever
            // kinds of condition it has.
            request.DefendContext.EnsureVirtualPatchProgress(_virtualPatches);
        }
    }
}
