/*
 * Holds the current virtual patches and matches request headers, the URI and parameters against
 * their conditions. SetVirtualPatches copies the list and splits it into per-input lists; the Has*
 * flags tell callers whether an input has any patches to check. Per request,
 * EnsureVirtualPatchProgress hands every patch to the request's ProtectContext, and the Evaluate
 * methods fetch each patch's progress by name. A matched condition is removed from that progress,
 * and a failed one drops the patch's progress. When a patch has no conditions left, it is logged,
 * sampled, and an AttackBlockedException is thrown.
 */
using System.Collections.Generic;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers.Protect;
using DalteNo.Logs;
using NLog;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;

namespace LanlaTra.Protect.VirtualPatches
{
    public class VirtualPatchManager
    {
        private const string LOG_CATEGORY = "virtual-patch";
        /// <summary>
        /// The per-input lists below stay null until SetVirtualPatches runs, so the Evaluate
        /// methods must not be called before it.
        /// </summary>
        private List<VirtualPatch> virtualPatches;
        private List<VirtualPatch> headerEvalPatches;
        private List<VirtualPatch> urlEvalPatches;
        private List<VirtualPatch> parameterEvalPatches;

        /// <summary>
        /// A single empty list shared by every instance for all empty cases. It must never be
        /// modified.
        /// </summary>
        private static readonly List<VirtualPatch> EmptyVirtualPatchesList = new List<VirtualPatch>();
        private readonly IProtectSampleRecorder sampleRecorder;
        private readonly IProtectLogsManager protectLogs;

        private bool hasHeaderVirtualPatches;
        private bool hasParameterVirtualPatches;
        private bool hasUrlVirtualPatches;

        public VirtualPatchManager(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
        {
            this.sampleRecorder = sampleRecorder;
            this.protectLogs = protectLogs;
        }

        public void SetVirtualPatches(IList<VirtualPatch> virtualPatches)
        {
            // Copying means later changes to the caller's list do not alter the patches in use.
            this.virtualPatches = ValidateVirtualPatches(virtualPatches);
            if (this.virtualPatches.Count > 0)
            {
                // A patch with conditions on several inputs lands in several lists; for example,
                // one with both Headers and Urls is in both headerEvalPatches and urlEvalPatches.
                headerEvalPatches = this.virtualPatches.FindAll(v =>
                    v.Headers != null && v.Headers.Count > 0);
                urlEvalPatches = this.virtualPatches.FindAll(v =>
                    v.Urls != null && v.Urls.Count > 0);
                parameterEvalPatches = this.virtualPatches.FindAll(v =>
                    v.Parameters != null && v.Parameters.Count > 0);
            }
            else
            {
                headerEvalPatches = EmptyVirtualPatchesList;
                urlEvalPatches = EmptyVirtualPatchesList;
                parameterEvalPatches = EmptyVirtualPatchesList;
            }

            HasHeaderVirtualPatches = headerEvalPatches.Count > 0;
            HasUrlVirtualPatches = urlEvalPatches.Count > 0;
            HasParameterVirtualPatches = parameterEvalPatches.Count > 0;
        }

        private List<VirtualPatch> ValidateVirtualPatches(IList<VirtualPatch> virtualPatches)
        {
            if (virtualPatches == null || virtualPatches.Count == 0)
            {
                return EmptyVirtualPatchesList;
            }

            return new List<VirtualPatch>(virtualPatches);
        }

        public bool HasHeaderVirtualPatches { get => hasHeaderVirtualPatches; private set => hasHeaderVirtualPatches = value; }
        public bool HasParameterVirtualPatches { get => hasParameterVirtualPatches; private set => hasParameterVirtualPatches = value; }
        public bool HasUrlVirtualPatches { get => hasUrlVirtualPatches; private set => hasUrlVirtualPatches = value; }

        public void EvaluateHeaders(RequestContext request)
        {
            foreach (VirtualPatch virtualPatch in headerEvalPatches)
            {
                // No progress for this patch means it is skipped. MarkVirtualPatchConditionMet
                // removes a patch's progress when a condition fails.
                ConditionMatchingProgress headerProgress = request.ProtectContext.GetProgressForVirtualPatch(virtualPatch.Name);
                if (headerProgress == null)
                {
                    continue;
                }

                for (var i = 0; i < virtualPatch.Headers.Count; i++)
                {
                    VirtualPatchCondition header = virtualPatch.Headers[i];
                    string requestHeaderVal = request.GetHeaderValue(header.Name);

                    // A missing or empty header is neither a match nor a miss. Its condition stays
                    // pending, and the next header condition is checked.
                    if (string.IsNullOrEmpty(requestHeaderVal))
                    {
                        continue;
                    }

                    bool isMatched = header.Evaluate(requestHeaderVal);

                    MarkVirtualPatchConditionMet(headerProgress, request, virtualPatch, header, requestHeaderVal, isMatched);

                    // Stop checking this patch after a miss, because its progress has just been
                    // removed.
                    if (isMatched == false)
                    {
                        break;
                    }
                }
            }
        }

        public void EvaluateUrl(RequestContext request)
        {
            string uri = request.Uri;
            foreach (VirtualPatch virtualPatch in urlEvalPatches)
            {
                ConditionMatchingProgress urlProgress = request.ProtectContext.GetProgressForVirtualPatch(virtualPatch.Name);
                if (urlProgress == null)
                {
                    continue;
                }

                for (var i = 0; i < virtualPatch.Urls.Count; i++)
                {
                    VirtualPatchCondition url = virtualPatch.Urls[i];
                    // Every URL condition is tested against the same request URI.
                    bool isMatched = url.Evaluate(uri);

                    MarkVirtualPatchConditionMet(urlProgress, request, virtualPatch, url, uri, isMatched);

                    if (isMatched == false)
                    {
                        break;
                    }
                }
            }
        }

        public void EvaluateParameter(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            foreach (VirtualPatch virtualPatch in parameterEvalPatches)
            {
                ConditionMatchingProgress parameterProgress = request.ProtectContext.GetProgressForVirtualPatch(virtualPatch.Name);
                if (parameterProgress == null)
                {
                    continue;
                }

                bool ruledOut = false;
                // ruledOut ends the outer loop once any value fails, since the patch's progress is
                // gone by then.
                for (var i = 0; i < virtualPatch.Parameters.Count && !ruledOut; i++)
                {
                    VirtualPatchCondition patchParameter = virtualPatch.Parameters[i];

                    // Names are compared case-sensitively. Conditions for other parameters stay
                    // pending and are not counted as misses.
                    if (patchParameter.Name != parameterName)
                    {
                        continue;
                    }

                    // Every value must match. For values ["a","b"], a match on "a" removes the
                    // condition, and a miss on "b" then drops the whole patch. An empty value list
                    // changes nothing.
                    for (int j = 0; j < parameterValues.Count; j++)
                    {
                        string parameterValue = parameterValues[j];
                        bool isMatched = patchParameter.Evaluate(parameterValue);

                        MarkVirtualPatchConditionMet(parameterProgress, request, virtualPatch, patchParameter, parameterValue, isMatched);

                        if (isMatched == false)
                        {
                            ruledOut = true;
                            break;
                        }
                    }
                }
            }
        }

        private void MarkVirtualPatchConditionMet(ConditionMatchingProgress progress, RequestContext request, VirtualPatch virtualPatch, VirtualPatchCondition condition, string value, bool isMatched)
        {
            if (isMatched)
            {
                // The patch triggers only when the progress reports no remaining conditions, not
                // on the first match.
                progress.RemoveCondition(condition);
                if (progress.HasMoreConditions == false)
                {
                    // The lambda defers building the message until debug logging asks for it.
                    Logging.LogDebug(() => $"Virtual Patch [{virtualPatch.Uuid}] - {virtualPatch.Name}: {condition.Input} condition hit for {request.Uri} on input {condition.Input}, value {value}");
                    string msg = $"The virtual patch {virtualPatch.Name} - {virtualPatch.Uuid} was triggered by this request.";
                    protectLogs.LogVirtualPatch(virtualPatch.Uuid, msg);
                    ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
                    {
                        Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(new VirtualPatchDetailsDTM { Uuid = virtualPatch.Uuid })),
                        Blocked = true,
                        Timestamp = new ProtectRuleSampleTimestamp(System.DateTime.UtcNow)
                    };
                    // The sample is recorded as blocked on entry before the exception is thrown.
                    sampleRecorder.RecordSample(request, LOG_CATEGORY, sample, RuleAttackResult.BlockedOnEntry, false);

                    AttackBlockedException ex = new AttackBlockedException(msg);
                    // The exception is stored on the context as well as thrown. The throw leaves
                    // the calling Evaluate method at once, skipping any remaining patches and
                    // conditions.
                    request.ProtectContext.PendingBlockException = ex;
                    throw ex;
                }
            }
            else
            {
                // A single miss drops the patch's whole progress, so later Evaluate calls for this
                // request skip the patch.
                request.ProtectContext.RemoveVirtualPatchProgress(virtualPatch.Name);
            }
        }

        public void EnsureVirtualPatchProgress(RequestContext request)
        {
            // Passes the full patch list rather than any per-input list.
            request.ProtectContext.EnsureVirtualPatchProgress(virtualPatches);
        }
    }
}
