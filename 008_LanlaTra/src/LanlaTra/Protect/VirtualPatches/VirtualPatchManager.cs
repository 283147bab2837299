/*
 * Holds the current set of virtual patches and checks request headers, the URL and parameter
 * values against their conditions. SetVirtualPatches copies the patch list and splits it into one
 * list per input kind. EnsureVirtualPatchProgress then seeds the request's ProtectContext with
 * progress for every patch, and the Evaluate methods mark conditions satisfied on that progress as
 * inputs arrive. A condition miss removes the patch's progress for the request. Satisfying a
 * patch's last condition logs it, records a blocked sample and throws AttackBlockedException.
 * SetVirtualPatches must run before the other methods, because the patch lists start out null.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.Loggers.Protect;
using NLog;
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect;

namespace LanlaTra.Protect.VirtualPatches
{
    public class VirtualPatchManager
    {
        /// <summary>
        /// This shared empty list stands in whenever there are no patches, and the code here only
        /// reads it.
        /// </summary>
        private static readonly List<VirtualPatch> NopePatches = new List<VirtualPatch>();

        private const string VirtualPatchDetectionReason = "virtual-patch"; // Must be same as what TS expects

        private List<VirtualPatch> allPatches;
        /// <summary>
        /// A patch goes into every list whose condition collection is non-empty, so one patch can
        /// sit in the header, URL and parameter lists at once.
        /// </summary>
        private List<VirtualPatch> headerPatches;
        private List<VirtualPatch> urlPatches;
        private List<VirtualPatch> parameterPatches;

        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IProtectLogsManager protectLogs;

        /// <summary>
        /// Each flag mirrors whether its per-input list is non-empty and is updated on every
        /// SetVirtualPatches call.
        /// </summary>
        private bool hasHeaderVirtualPatches;
        private bool hasParamVirtualPatches;
        private bool hasUrlVirtualPatches;

        public VirtualPatchManager(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            this.sampleRecorder = sampleRecorder;
            this.protectLogs = protectLogs;
        }

        public void SetVirtualPatches(IList<VirtualPatch> virtualPatches)
        {
            // Copying keeps later changes to the caller's list from altering the active patches. A
            // null or empty list becomes NopePatches.
            allPatches = MakeSafeList(virtualPatches);

            if (allPatches.Count <= 0)
            {
                headerPatches = NopePatches;
                urlPatches = NopePatches;
                parameterPatches = NopePatches;
                hasHeaderVirtualPatches = false;
                hasUrlVirtualPatches = false;
                hasParamVirtualPatches = false;
            }
            else
            {
                // Example: patch A (1 header condition, no URLs) and patch B (2 URL conditions, 1
                // parameter condition) give headerPatches [A], urlPatches [B] and parameterPatches
                // [B], and all three flags become true.
                headerPatches = allPatches.FindAll(h => h.Headers != null && h.Headers.Count > 0);
                urlPatches = allPatches.FindAll(u => u.Urls != null && u.Urls.Count > 0);
                parameterPatches = allPatches.FindAll(p => p.Parameters != null && p.Parameters.Count > 0);

                hasHeaderVirtualPatches = headerPatches.Count > 0;
                hasUrlVirtualPatches = urlPatches.Count > 0;
                hasParamVirtualPatches = parameterPatches.Count > 0;
            }
        }

        private List<VirtualPatch> MakeSafeList(IList<VirtualPatch> list)
        {
            if (list == null || list.Count == 0)
            {
                return NopePatches;
            }
            else
            {
                return new List<VirtualPatch>(list);
            }
        }

        public bool HasHeaderVirtualPatches
        {
            get
            {
                return hasHeaderVirtualPatches;
            }
            private set
            {
                hasHeaderVirtualPatches = value;
            }
        }

        public bool HasParameterVirtualPatches
        {
            get
            {
                return hasParamVirtualPatches;
            }
            private set
            {
                hasParamVirtualPatches = value;
            }
        }

        public bool HasUrlVirtualPatches
        {
            get
            {
                return hasUrlVirtualPatches;
            }
            private set
            {
                hasUrlVirtualPatches = value;
            }
        }

        /// <summary>
        /// Headers and parameters are not resolved/parsed until AFTER the page lifecycle starts,
        /// so the virtual patch sould be evaluated during this time 
        /// (which is typically 'EvaluateRequest' but in an MVC app would occur inside the controller method)
        /// </summary>
        /// <param name="request"></param>
        public void EvaluateHeaders(RequestData request)
        {
            for (int j = 0; j < headerPatches.Count; j++)
            {
                var patch = headerPatches[j];

                // Progress is kept per request and per patch name. A null result means there is
                // nothing to track for this patch on this request, so the patch is skipped.
                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);

                if (progress == null)
                {
                    continue;
                }
                for (int i = 0; i < patch.Headers.Count; i++)
                {
                    VirtualPatchCondition condition = patch.Headers[i];

                    string inputValue = request.GetHeaderValue(condition.Name);

                    // A missing or empty header counts as neither a hit nor a miss. The condition
                    // stays unsatisfied and the next condition is tried.
                    if (string.IsNullOrEmpty(inputValue))
                    {
                        continue;
                    }

                    var conditionHit = condition.Evaluate(inputValue);
                    
                    LogConditionEvaluation(progress, request, patch, condition, inputValue, conditionHit);
                    if (!conditionHit)
                    {
                        // The miss has already gone to LogConditionEvaluation, which called
                        // RemoveVirtualPatchProgress, so this patch's remaining header conditions
                        // are not tested.
                        break;
                    }
                }
            }
        }

        public void EvaluateUrl(RequestData request)
        {
            string uri = request.Uri;
            for (int j = 0; j < urlPatches.Count; j++)
            {
                VirtualPatch patch = urlPatches[j];

                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);

                if (progress == null)
                {
                    continue;
                }
                for (int i = 0; i < patch.Urls.Count; i++)
                {
                    VirtualPatchCondition condition = patch.Urls[i];

                    // Every URL condition is tested against the same full Uri, and there is no
                    // empty check as there is for headers.
                    var conditionHit = condition.Evaluate(uri);

                    LogConditionEvaluation(progress, request, patch, condition, uri, conditionHit);

                    if (!conditionHit)
                    {
                        break;
                    }
                }
            }
        }

        public void EvaluateParameter(RequestData request, string parameterName, IList<string> parameterValues)
        {
            for (int j = 0; j < parameterPatches.Count; j++)
            {
                var patch = parameterPatches[j];

                var progress = request.ProtectContext.GetProgressForVirtualPatch(patch.Name);

                if (progress == null)
                {
                    continue;
                }
                bool ruledOut = false;
                for (int i = 0; i < patch.Parameters.Count && !ruledOut; i++)
                {
                    var condition = patch.Parameters[i];

                    // The comparison is ordinal and case-sensitive, so a condition on Id doesn't
                    // match a parameter named id. Conditions for other parameters are left for
                    // their own calls.
                    if (condition.Name != parameterName)
                    {
                        continue;
                    }
                    // A miss on any value drops the patch, so no later value is tested.
                    for (int vi = 0; vi < parameterValues.Count; vi++)
                    {
                        var val = parameterValues[vi];

                        bool conditionHit = condition.Evaluate(val);

                        LogConditionEvaluation(progress, request, patch, condition, val, conditionHit);

                        // Example: with values [ok, bad], ok satisfies the condition, bad removes
                        // the progress, and ruledOut also stops the outer loop. An empty values
                        // list tests nothing and leaves progress unchanged.
                        if (conditionHit == false)
                        {
                            ruledOut = true;
                            break;
                        }
                    }
                }
            }
        }

        private void LogConditionEvaluation(ConditionMatchingProgress progress, RequestData request, 
            VirtualPatch patch, VirtualPatchCondition condition, string input, bool conditionHit)
        {
            if (conditionHit)
            {
                // Satisfied conditions build up on the same progress across the EvaluateHeaders,
                // EvaluateUrl and EvaluateParameter calls. A patch fires only on the call that
                // satisfies its last outstanding condition.
                progress.SatisfyCondition(condition);

                if (!progress.HasUnsatisfiedConditions)
                {
                    Logging.LogDebug(() =>
                    {
                        return $"Virtual Patch [{patch.Uuid}] - {patch.Name}: {condition.Input} condition hit for {request.Uri} on input {condition.Input}, value {input}";
                    });
                    string message = $"The virtual patch {patch.Name} - {patch.Uuid} was triggered by this request.";
                    protectLogs.LogVirtualPatch(patch.Uuid, message);

                    // The sample is marked blocked, and its details JSON carries only the patch
                    // Uuid.
                    ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
                    {
                        Details = new Newtonsoft.Json.Linq.JRaw(
                            JsonUtil.SerializeObject(new VirtualPatchDetailsDTM() { Uuid = patch.Uuid })),
                        Blocked = true,
                        Timestamp = new ProtectRuleSampleTimestamp(System.DateTime.UtcNow)
                    };

                    sampleRecorder.RecordSample(request, VirtualPatchDetectionReason, sample, 
                        RuleAttackResult.BlockedOnEntry, false);

                    var blockException = new AttackBlockedException(message);
                    // The exception is stored on the request's context before the throw, so the
                    // context keeps it once the throw unwinds the Evaluate loop.
                    request.ProtectContext.PendingBlockException = blockException;

                    // The throw leaves the calling Evaluate method at once, so patches later in
                    // its list are not checked for this input.
                    throw blockException;
                }
            }
            else
            {
                request.ProtectContext.RemoveVirtualPatchProgress(patch.Name);
            }
        }

        public void EnsureVirtualPatchProgress(RequestData request)
        {
            // Call this for each request before any Evaluate method. It receives all patches
            // rather than one input's list, so the progress covers conditions of every kind.
            request.ProtectContext.EnsureVirtualPatchProgress(allPatches);
        }
    }
}
