/*
 * Checks request headers, the URL and parameters against virtual patches, sorted once by the kind
 * of condition they carry. The constructor splits the patches into one list per kind and sets
 * matching flags. Each TryEvaluate method returns early when its flag is false. Otherwise it
 * passes EvaluatePatches two selectors: one picks that kind's conditions from a patch, the other
 * picks the request values to test. Satisfied conditions are recorded in a progress object from
 * the request's ProtectContext. A patch is returned once that progress reports no unsatisfied
 * conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model.Http;

namespace LanlaTra.Protect.VirtualPatches
{
    public class VirtualPatchEvaluator
    {
        /// <summary>
        /// Shared by every instance that receives no patches; nothing in this class adds to it.
        /// </summary>
        private static readonly List<VirtualPatch> _emptyList = new List<VirtualPatch>();

        /// <summary>
        /// Each list holds only patches with at least one condition of that kind, so a patch with
        /// both header and URL conditions sits in both lists.
        /// </summary>
        private readonly List<VirtualPatch> _patchesWithHeaderConditions;
        private readonly List<VirtualPatch> _patchesWithUrlConditions;
        private readonly List<VirtualPatch> _patchesWithParameterConditions;

        /// <summary>
        /// These flags let callers skip gathering request data when no patch could match it.
        /// </summary>
        public bool HasHeaderVirtualPatches { get; }
        public bool HasParameterVirtualPatches { get; }
        public bool HasUrlVirtualPatches { get; }

        public VirtualPatchEvaluator(IReadOnlyList<VirtualPatch> virtualPatches)
        {
            // A null or empty input gives three empty lists and all flags false.
            if (virtualPatches != null && virtualPatches.Count > 0)
            {
                var patchList = new List<VirtualPatch>(virtualPatches);

                // With a null Headers, ?. gives a null count, and null > 0 is false, so that patch
                // is left out.
                this._patchesWithHeaderConditions = patchList.FindAll(vp => vp.Headers?.Count > 0);
                this._patchesWithUrlConditions = patchList.FindAll(vp => vp.Urls?.Count > 0);
                this._patchesWithParameterConditions = patchList.FindAll(vp => vp.Parameters?.Count > 0);

                this.HasHeaderVirtualPatches = this._patchesWithHeaderConditions.Count > 0;
                this.HasUrlVirtualPatches = this._patchesWithUrlConditions.Count > 0;
                this.HasParameterVirtualPatches = this._patchesWithParameterConditions.Count > 0;
            }
            else
            {
                this._patchesWithHeaderConditions = _emptyList;
                this._patchesWithUrlConditions = _emptyList;
                this._patchesWithParameterConditions = _emptyList;

                this.HasHeaderVirtualPatches = false;
                this.HasUrlVirtualPatches = false;
                this.HasParameterVirtualPatches = false;
            }
        }

        public bool TryEvaluateHeaders(RequestData request, out VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;

            if (!this.HasHeaderVirtualPatches)
            {
                return false;
            }

            matchedVirtualPatch = this.EvaluatePatches(
                request,
                this._patchesWithHeaderConditions,
                patch => patch.Headers,
                condition =>
                {
                    // A missing or empty header yields no values, so conditions on it are never
                    // evaluated.
                    var value = request.GetHeaderValue(condition.Name);

                    return string.IsNullOrEmpty(value)
                               ? Enumerable.Empty<string>()
                               : SingleItemAsEnumerable(value)
                               ;
                });

            return matchedVirtualPatch != null;
        }

        public bool TryEvaluateUrl(RequestData request, out VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;

            if (!this.HasUrlVirtualPatches)
            {
                return false;
            }

            matchedVirtualPatch = this.EvaluatePatches(
                request,
                this._patchesWithUrlConditions,
                patch => patch.Urls,
                condition => SingleItemAsEnumerable(request.Uri));

            return matchedVirtualPatch != null;
        }

        public bool TryEvaluateParameter(RequestData request, string parameterName, IList<string> parameterValues, out VirtualPatch matchedVirtualPatch)
        {
            matchedVirtualPatch = null;

            if (!this.HasParameterVirtualPatches)
            {
                return false;
            }

            matchedVirtualPatch = this.EvaluatePatches(
                request,
                this._patchesWithParameterConditions,
                patch => patch.Parameters,
                condition => condition.Name.Equals(parameterName, StringComparison.OrdinalIgnoreCase)
                                 ? parameterValues
                                 : Enumerable.Empty<string>());

            return matchedVirtualPatch != null;
        }

        /// <summary>
        /// The query flattens patches into (patch, condition, value) triples and keeps those where
        /// the condition's Evaluate accepts the value. A condition that accepts two values yields
        /// two triples. GroupBy keeps patches in their first-seen order, and the query only runs
        /// when the foreach below enumerates it.
        /// </summary>
        private VirtualPatch EvaluatePatches(RequestData request, IEnumerable<VirtualPatch> patches, Func<VirtualPatch, IEnumerable<VirtualPatchCondition>> conditionSelector, Func<VirtualPatchCondition, IEnumerable<string>> valueSelector)
        {
            var matchesByPatch = patches
                   .Select(patch => new { patch, conditions = conditionSelector(patch) })
                   .SelectMany(a => a.conditions, (a, condition) => new { a, condition })
                   .Select(a => new { a, values = valueSelector(a.condition) })
                   .SelectMany(a => a.values, (a, value) => new { a, value })
                   .Where(a => a.a.a.condition.Evaluate(a.value))
                   .Select(a => new
                   {
                       patch = a.a.a.a.patch,
                       condition = a.a.a.condition,
                       value = a.value,
                   })
                   .GroupBy(a => a.patch)
                   ;

            foreach (var group in matchesByPatch)
            {
                var matchingConditions = request.ProtectContext.GetProgressForVirtualPatch(group.Key.Name);
                // A patch with no progress object is skipped without recording anything.
                if (matchingConditions == null)
                {
                    continue;
                }

                foreach (var match in group)
                {
                    // The first patch whose progress becomes fully satisfied is returned, so
                    // earlier patches in list order win. Later groups are not evaluated or
                    // recorded.
                    matchingConditions.SatisfyCondition(match.condition);
                    if (!matchingConditions.HasUnsatisfiedConditions)
                    {
                        return match.patch;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Wraps one value as a sequence so it fits the valueSelector signature.
        /// </summary>
        public static IEnumerable<T> SingleItemAsEnumerable<T>(T item)
        {
            yield return item;
        }
    }
}
