/*
 * Chooses the pre-creation check for a propagator rule from its command and signature.
 * StringBuilder replace rules get the always-propagate check alone. Every other rule starts with
 * the event-limit check and gains extra ignore checks for NameValueCollection string getters, the
 * BaseGetKey(Int32) key lookup and XmlReader name getters. A single check is returned as is, while
 * several are wrapped in a composite that cancels if any one does. The check instances held in
 * fields are reused across calls.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// This class determines which IBeforeCreateTraceConditions should be used for a given trace.
    /// </summary>
    public class CreateTraceConditionFactory
    {
        // these conditions are mostly stateless, so there is no need to make a new instance every time.
        private readonly IBeforeCreateTraceCondition _alwaysPropagateCondition = new AlwaysPropagate();
        private readonly IBeforeCreateTraceCondition _eventLimitCondition = new EventLimitReached();
        private readonly IBeforeCreateTraceCondition _ignoreHostHeaderCondition = new IgnoreHostHeader();
        private readonly IBeforeCreateTraceCondition _ignoreNumericServerVariables = new IgnoreNumericServerVariablesForString();
        private readonly IBeforeCreateTraceCondition _ignoreServerVariableKeys = new IgnoreServerVariableKeys();
        private readonly IBeforeCreateTraceCondition _ignoreInternedStrings = new IgnoreInternedStrings();

        public IBeforeCreateTraceCondition Create(PropagatorRule rule)
        {
            // Returned before the event-limit check is added, so replace rules do not get the
            // event-limit check from this factory.
            if (rule.Command == TagCommand.StringBuilderReplace)
            {
                // only create the trace if there is nothing stored on the target.
                return this._alwaysPropagateCondition;
            }

            var conditions = new List<IBeforeCreateTraceCondition>()
            {
                this._eventLimitCondition,
            };

            if (rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
            {
                if (rule.SigInfo.ReturnType == "System.String" ||
                    rule.SigInfo.ReturnType == "System.String[]")
                {
                    if (rule.SigInfo.ParameterTypes.Length > 0)
                    {
                        // Built on each call because it takes the first parameter type, e.g.
                        // "System.String" for Get(String) or "System.Int32" for Get(Int32).
                        conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));

                        if (rule.SigInfo.ParameterTypes.Length == 1 &&
                            rule.SigInfo.ParameterTypes[0] == "System.String")
                        {
                            conditions.Add(this._ignoreHostHeaderCondition);
                        }
                    }

                    // AllKeys is excluded by name, and only single-string returns qualify, so a
                    // GetValues rule returning String[] skips this check.
                    if (rule.SigInfo.MethodName != "get_AllKeys" &&
                        rule.SigInfo.ReturnType == "System.String")
                    {
                        conditions.Add(this._ignoreNumericServerVariables);
                    }
                }
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
            {
                conditions.Add(this._ignoreServerVariableKeys);
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlReader")
            {
                if (rule.SigInfo.MethodName == "get_LocalName" ||
                    rule.SigInfo.MethodName == "get_Name")
                {
                    conditions.Add(this._ignoreInternedStrings);
                }
            }

            // Only the event-limit check was added, e.g. for any rule outside NameValueCollection,
            // BaseGetKey and XmlReader, so no composite is needed.
            if (conditions.Count == 1)
            {
                return conditions[0];
            }

            var conditionsComposite = new CompositeBeforeCreateTraceCondition(conditions);
            return conditionsComposite;
        }
    }
}
