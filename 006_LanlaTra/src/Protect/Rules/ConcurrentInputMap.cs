using DalteNo.TeamServerMessages.ApplicationActivity;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// Per-rule lists of inputs that may be filled from several threads; one lock guards every
    /// list.
    /// </summary>
    public class ConcurrentInputMap
    {
        private readonly ConcurrentDictionary<string, List<UserInputDTM>> _inputs = new();
        private readonly object _listLock = new();

        /// <summary>
        /// Callers always receive a new list, so changing it does not affect the map.
        /// </summary>
        public List<UserInputDTM> GetInputsForRule(string ruleId)
        {
            if (!_inputs.TryGetValue(ruleId, out var inputs))
            {
                // return an empty list if there are no records for your rule so we don't have to null check
                return new List<UserInputDTM>();
            }

            // we'll return a copy of our inputs so we don't have unsafe array iteration of a list that our threads
            // may be modifying
            List<UserInputDTM> safeInputs;
            lock (_listLock)
            {
                safeInputs = new List<UserInputDTM>(inputs);
            }

            return safeInputs;
        }

        public void Clear()
        {
            _inputs.Clear();
        }

        // internal to avoid surface area confusion on the API for this input map
        internal void AddInputForRule(string ruleId, UserInputDTM input)
        {
            // The rule's list is created when missing, then the input is appended under the lock.
            var futureInputs = _inputs.GetOrAdd(ruleId, _ => new List<UserInputDTM>());
            lock (_listLock)
            {
                futureInputs.Add(input);
            }
        }
    }
}
