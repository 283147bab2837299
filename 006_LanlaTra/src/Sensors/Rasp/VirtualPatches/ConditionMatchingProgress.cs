using System.Collections.Generic;

using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Rasp.VirtualPatches
{
    /// <summary>
    /// When checking a virtual patch with multiple conditions, we need to keep track of which conditions have yet to be found.
    /// </summary>
    public class ConditionMatchingProgress
    {
        private List<VirtualPatchCondition> conditions;

        /// <summary>
        /// Conditions are gathered from headers, then URLs, then parameters; a patch with none has
        /// no conditions and counts as fully matched at once.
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

        /// <summary>
        /// Are there more conditions to check on this request?  If not, then the request should be blocked.
        /// </summary>
        public bool HasMoreConditions => conditions.Count > 0;

        /// <summary>
        /// Remove uses equality and drops only the first equal entry; removing a condition that is
        /// absent changes nothing.
        /// </summary>
        public void RemoveCondition(VirtualPatchCondition condition)
        {
            conditions.Remove(condition);
        }
    }
}
