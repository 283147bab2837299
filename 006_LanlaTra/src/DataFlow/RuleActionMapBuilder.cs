using DalteNo.Policy;
using System;
using System.Collections.Generic;

using System.Linq;
using DalteNo.Utilities;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// This object creates a map between rules and actions. Data flow "actions" (i.e. how to respond to a rule being fired) are defined by an <see cref="IDataFlowActionCreator"/>.
    /// That allows us to dynamicaly allocate a set of actions for a given set of rules. 
    /// </summary>
    public class RuleActionMapBuilder
    {
        /// <summary>
        /// A private storage array for our rule/action pairs.
        /// </summary>
        private RuleActionPair[] actionMap;

        /// <summary>
        /// Create a new RuleActionMapBuilder. We cannot construct in a readonly way, because requires enumeration on the <paramref name="rules"/> object.
        /// </summary>
        /// <param name="rules">The rules to turn into actions.</param>
        public RuleActionMapBuilder(List<Rule> rules)
        {
            // Every rule starts mapped to a do-nothing action, so a rule that no creator handles
            // never ends up with a null action.
            actionMap = new RuleActionPair[rules.Count];
            for(int i = 0; i < rules.Count; i++)
            {
                actionMap[i] = new RuleActionPair();
                actionMap[i].Rule = rules[i];
                actionMap[i].Action = new DoNothingAction();
            }
        }

        /// <summary>
        /// Add rules to the <see cref="RuleActionMapBuilder"/>. This may be called more than once to add different rules.
        /// </summary>
        /// <param name="actionCreationFunction">A method to create <see cref="IDataFlowAction"/> from <see cref="Rule"/> objects.</param>
        /// <returns>This <see cref="RuleActionMapBuilder"/>, for chained calls.</returns>
        public RuleActionMapBuilder AddRule(IDataFlowActionCreator actionCreationFunction)
        {
            // A creator that returns a non-null action overwrites whatever an earlier creator set,
            // so among several AddRule calls the last match wins.
            foreach (var map in actionMap)
            {
                var action = actionCreationFunction.MakeActionFromRule(map.Rule);
                // A null result means this creator does not handle the rule, and the earlier
                // action stays in place.
                if (action != null)
                {
                    map.Action = action;
                }
            }
            return this;
        }

        /// <summary>
        /// Builds and returns the map.
        /// </summary>
        /// <returns>A list form of the map.</returns>
        public List<RuleActionPair> Build()
        {
            int index = 0;
            foreach (var map in actionMap)
            {
                // This is a guard in case an action was set to null from outside, because the
                // constructor already fills every slot.
                if (map.Action == null)
                    map.Action = new DoNothingAction();
                index++;
            }

            // The list holds the same pair objects as the builder, so changing a pair through one
            // changes it in the other.
            return new List<RuleActionPair>(actionMap);
        }

        /// <summary>
        /// Walks the result of a build.
        /// </summary>
        /// <param name="ruleActionMap"></param>
        public static void LogBuilderMap(List<RuleActionPair> ruleActionMap)
        {
            for (int i = 0; i < ruleActionMap.Count; i++)
            {
                var map = ruleActionMap[i];
            }
        }
    }
}
