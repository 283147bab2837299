/*
 * Tracks which conditions of one virtual patch a request has not yet matched, gathering header,
 * URL and parameter conditions into one list. VirtualPatchManager removes each condition as it
 * matches and treats an empty list as the patch being fully matched.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.VirtualPatches
{
    public class ConditionMatchingProgress
    {
        private readonly List<VirtualPatchCondition> conditions;

        /// <summary>
        /// A patch with no conditions of any kind starts with HasMoreConditions false.
        /// </summary>
        public ConditionMatchingProgress(VirtualPatch patch)
        {
            conditions = new List<VirtualPatchCondition>();
            if (patch.Headers?.Count > 0)
            {
                conditions.AddRange(patch.Headers);
            }
            if (patch.Urls?.Count > 0)
            {
                conditions.AddRange(patch.Urls);
            }
            if (patch.Parameters?.Count > 0)
            {
                conditions.AddRange(patch.Parameters);
            }
        }

        public bool HasMoreConditions => conditions.Count > 0;

        /// <summary>
        /// List.Remove drops the first equal element and does nothing when the condition is already
        /// gone, so a second match of the same condition removes nothing.
        /// </summary>
        public void RemoveCondition(VirtualPatchCondition condition)
        {
            conditions.Remove(condition);
        }
    }
}
