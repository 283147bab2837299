/*
 * Matches virtual patches, which are sets of conditions on headers, the URL or parameters, against
 * a request. The constructor sorts the patches into three lists by which condition kind they
 * carry. Each TryEvaluate method supplies a selector for the request values to test and delegates
 * to EvaluatePatches. EvaluatePatches records every matching condition in a progress object that
 * the protect context returns for each patch name. A patch is returned only once that progress
 * reports no unsatisfied conditions, so a multi-condition patch can complete across several calls
 * if the context hands back the same progress object.
 */
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Rules;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.VirtualPatches
{
    public class VirtualPatchEvaluator
    {
        /// <summary>
        /// Shared by every instance that was given no patches; this class only reads it.
        /// </summary>
        private static readonly List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> _emptyList = new List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch>();

        /// <summary>
        /// A patch with conditions of several kinds appears in each matching list.
        /// </summary>
        private readonly List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> _patchesWithHeaderConditions;
        private readonly List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> _patchesWithParameterConditions;
        private readonly List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> _patchesWithUrlConditions;

        public bool HasHeaderVirtualPatches { get; }

        public bool HasParameterVirtualPatches { get; }

        public bool HasUrlVirtualPatches { get; }

        public VirtualPatchEvaluator(IReadOnlyList<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> virtualPatches)
        {
            // A null or empty input leaves all three flags false, so every TryEvaluate method
            // returns false without reading the request.
            if (virtualPatches != null && virtualPatches.Count > 0)
            {
                var list = new List<DalteNo.TeamServerMessages.AppCreate.VirtualPatch>(virtualPatches);
                // `?.Count > 0` is false when the collection is null, so patches without that
                // condition kind are dropped.
                _patchesWithHeaderConditions = list.FindAll(vp => vp.Headers?.Count > 0);
                _patchesWithUrlConditions = list.FindAll(vp => vp.Urls?.Count > 0);
                _patchesWithParameterConditions = list.FindAll(vp => vp.Parameters?.Count > 0);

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

        /// <summary>
        /// Wraps one value as a lazily produced one-element sequence.
        /// </summary>
        public static IEnumerable<T> SingleItemAsEnumerable<T>(T item)
        {
            yield return item;
        }

        public bool TryEvaluateHeaders(ProtectInfo protectInfo, out DalteNo.TeamServerMessages.AppCreate.VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;
            if (HasHeaderVirtualPatches)
            {
                matchedVirtualPatch = EvaluatePatches(
                    protectInfo.ProtectContext,
                    _patchesWithHeaderConditions,
                    patch => patch.Headers,
                    condition =>
                    {
                        var requestData = protectInfo.RequestData;
                        var value = requestData?.GetHeaderValue(condition.Name);
                        // A missing or empty header yields no values, so its conditions are never
                        // evaluated and cannot be satisfied by this call.
                        return string.IsNullOrEmpty(value) ? Array.Empty<string>() : SingleItemAsEnumerable(value);
                    });
            }
            return matchedVirtualPatch != null;
        }

        public bool TryEvaluateUrl(ProtectInfo protectInfo, out DalteNo.TeamServerMessages.AppCreate.VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;
            if (HasUrlVirtualPatches)
            {
                // Every URL condition is tested against the request Uri; when RequestData is null,
                // the single value passed to Evaluate is null.
                matchedVirtualPatch = EvaluatePatches(
                    protectInfo.ProtectContext,
                    _patchesWithUrlConditions,
                    patch => patch.Urls,
                    condition => SingleItemAsEnumerable(protectInfo.RequestData?.Uri));
            }
            return matchedVirtualPatch != null;
        }

        public bool TryEvaluateParameter(IProtectContext protectContext, string parameterName, IList<string> parameterValues, out DalteNo.TeamServerMessages.AppCreate.VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;
            if (HasParameterVirtualPatches)
            {
                // Only conditions whose Name equals parameterName ignoring case receive the
                // values. For a condition "Id", parameterName "ID" and values ["1","2"], Evaluate
                // runs twice. Conditions with a null or different Name get no values.
                matchedVirtualPatch = EvaluatePatches(
                    protectContext,
                    _patchesWithParameterConditions,
                    patch => patch.Parameters,
                    condition => condition.Name?.Equals(parameterName, StringComparison.OrdinalIgnoreCase) ?? false ? parameterValues : Array.Empty<string>());
            }
            return matchedVirtualPatch != null;
        }

        private DalteNo.TeamServerMessages.AppCreate.VirtualPatch EvaluatePatches(
            IProtectContext protectContext,
            IEnumerable<DalteNo.TeamServerMessages.AppCreate.VirtualPatch> patches,
            Func<DalteNo.TeamServerMessages.AppCreate.VirtualPatch, IEnumerable<VirtualPatchCondition>> conditionSelector,
            Func<VirtualPatchCondition, IEnumerable<string>> valueSelector)
        {
            // A null patch sequence is treated as empty.
            patches ??= Array.Empty<DalteNo.TeamServerMessages.AppCreate.VirtualPatch>();
            // Produces one (patch, condition, value) entry per pair where
            // condition.Evaluate(value) is true. It runs lazily when GroupBy enumerates it. A
            // condition matching two values yields two entries, so SatisfyCondition can be called
            // twice for it.
            var patchValueCombos = patches
                .Select(patch => new { patch, conditions = conditionSelector(patch) })
                .SelectMany(a => a.conditions, (a, condition) => new { a, condition })
                .Select(a => new { a, values = valueSelector(a.condition) })
                .SelectMany(a => a.values, (a, value) => new { a, value })
                .Where(a => a.a.a.condition.Evaluate(a.value))
                .Select(a => new { patch = a.a.a.a.patch, condition = a.a.a.condition, value = a.value });

            // GroupBy keeps the order of first appearance, so patches are checked in list order
            // and the first one to complete wins.
            foreach (var virtualPatchGroup in patchValueCombos.GroupBy(p => p.patch))
            {
                // Progress is looked up by patch Name; a null context or null progress skips the
                // patch entirely.
                var progress = protectContext?.GetProgressForVirtualPatch(virtualPatchGroup.Key.Name);
                if (progress != null)
                {
                    // We have protect context so we can track progress per request for multi-condition patches.
                    foreach (var conditionMatch in virtualPatchGroup)
                    {
                        progress.SatisfyCondition(conditionMatch.condition);
                        // Returning here leaves the remaining matches of this patch and all later
                        // patches unrecorded in their progress.
                        if (!progress.HasUnsatisfiedConditions)
                        {
                            // No conditions remaining on the patch.
                            return conditionMatch.patch;
                        }
                    }
                }
            }
            // No patch had all of its conditions satisfied.
            return null;
        }
    }
}
