/*
 * Collects user inputs per rule id for concurrent use. The dictionary handles finding and adding
 * each rule's list, and one shared lock covers every read and write of the lists themselves.
 * Readers get only a copy or a yes/no answer, so no caller holds a list that another thread can
 * still change.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.Rules
{
    public class ConcurrentInputMap
    {
        public List<UserInputDTM> GetInputsForRule(string ruleId)
        {
            // A lock is needed for HasInputForRuleAndType() which iterates over the list
            if (_inputs.TryGetValue(ruleId, out var list))
            {
                lock (_listLock)
                {
                    // Copying under the lock means inputs added later do not show up in the
                    // returned list.
                    return new List<UserInputDTM>(list);
                }
            }

            // A rule with no recorded inputs gets a new empty list, never null.
            return new List<UserInputDTM>();
        }

        public void Clear() => _inputs.Clear();

        public bool HasInputForRuleAndType(string ruleId, UserInputType inputType, string inputValue)
        {
            if (_inputs.TryGetValue(ruleId, out var list))
            {
                lock (_listLock)
                {
                    foreach (var input in list)
                    {
                        // A match needs the same type and an exact, case-sensitive string value.
                        if (input.Type == inputType && input.Value == inputValue)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A single lock guards every rule's list. The rule's list is created when missing.
        /// </summary>
        internal void AddInputForRule(string ruleId, UserInputDTM input)
        {
            List<UserInputDTM> list = _inputs.GetOrAdd(ruleId, _ => new List<UserInputDTM>());
            lock (_listLock)
            {
                list.Add(input);
            }
        }

        private readonly ConcurrentDictionary<string, List<UserInputDTM>> _inputs = new ConcurrentDictionary<string, List<UserInputDTM>>();
        private readonly object _listLock = new object();
    }
}
