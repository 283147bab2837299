using DalteNo.TeamServerMessages.AppCreate;
using System.Collections.Generic;

namespace LanlaTra.Protect.VirtualPatches
{
    /// <summary>
    /// Keeps track of which conditions have and haven't been satisfied, for each <see cref="VirtualPatch"/> <br />
    /// We need this because conditions might need to be satisfied from different requests within the app, eg. one of the conditions might be satisfied by user input, 
    /// whereas another condition might be satisfied by output <br />
    /// We also need it to be threadsafe.
    /// </summary>
    public class ConditionMatchingProgress
    {
        private readonly object _conditionsLock = new object();
        private readonly List<VirtualPatchCondition> _conditions;

        /// <summary>
        /// Headers, URLs and parameters are merged into one pending list; null or empty groups add
        /// nothing, so a patch with none starts already fully satisfied.
        /// </summary>
        public ConditionMatchingProgress(VirtualPatch patch)
        {
            _conditions = new List<VirtualPatchCondition>();
            if (patch.Headers?.Count > 0)
                _conditions.AddRange(patch.Headers);
            if (patch.Urls?.Count > 0)
                _conditions.AddRange(patch.Urls);
            if (patch.Parameters?.Count > 0)
                _conditions.AddRange(patch.Parameters);
        }

        public bool HasUnsatisfiedConditions
        {
            get
            {
                // Reads take the same lock as removals so a check never overlaps a concurrent
                // Remove on the list.
                lock (_conditionsLock)
                {
                    return _conditions.Count > 0;
                }
            }
        }

        /// <summary>
        /// Remove drops only the first matching entry, so a condition listed twice needs two calls;
        /// an unknown condition is ignored.
        /// </summary>
        public void SatisfyCondition(VirtualPatchCondition condition)
        {
            lock (_conditionsLock)
            {
                _conditions.Remove(condition);
            }
        }
    }
}
