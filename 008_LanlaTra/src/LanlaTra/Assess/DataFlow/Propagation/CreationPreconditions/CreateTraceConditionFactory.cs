/*
 * Builds, for one propagator rule, the condition checked before a trace is created. UntagAll rules
 * get a single AlwaysPropagate instance. Every other rule starts with EventLimitReached and then
 * gains extra ignore conditions chosen by the rule's class type, return type, parameter types,
 * method name or full method signature. A lone condition is returned as it is, and several are
 * wrapped in a CompositeBeforeCreateTraceCondition.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class CreateTraceConditionFactory
    {
        public IBeforeCreateTraceCondition Create(PropagatorRule rule)
        {
            switch (rule.Command)
            {
                case TagCommand.UntagAll:
                    // UntagAll returns before the list is built, so these rules never get the
                    // event-limit check or any other condition.
                    return _alwaysPropagateCondition;
            }

            // The event-limit condition always comes first, so the list is never empty, and a
            // count of one at the end means no extra condition matched.
            var conditions = new List<IBeforeCreateTraceCondition> {_eventLimitCondition};
            if (rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
            {
                if (rule.SigInfo.ReturnType == "System.String" || rule.SigInfo.ReturnType == "System.String[]")
                {
                    // This length check guards the [0] index, so parameterless members skip both
                    // of the conditions inside it.
                    if (rule.SigInfo.ParameterTypes.Length != 0)
                    {
                        conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));
                        // The host-header condition is added only when there is exactly one
                        // parameter and it is a string.
                        if (rule.SigInfo.ParameterTypes.Length == 1 && rule.SigInfo.ParameterTypes[0] == "System.String")
                        {
                            conditions.Add(_ignoreHostHeaderCondition);
                        }
                    }

                    // The numeric filter is added only for members other than get_AllKeys that
                    // return a single string, not a string array.
                    if (rule.SigInfo.MethodName != "get_AllKeys")
                    {
                        if (rule.SigInfo.ReturnType == "System.String")
                        {
                            conditions.Add(_ignoreNumericServerVariables);
                        }
                    }
                }
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
            {
                conditions.Add(_ignoreServerVariableKeys);
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlReader")
            {
                if (rule.SigInfo.MethodName == "get_LocalName" || rule.SigInfo.MethodName == "get_Name")
                {
                    conditions.Add(_ignoreInternedStrings);
                }
            }

            // The signatures are compared as exact strings, including the literal "<T>". Because
            // this is an else-if chain, at most one pattern condition is added.
            if (rule.MethodSignature == "System.String System.Span<T>.ToString()")
            {
                conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.SpanToString));
            }
            else if (rule.MethodSignature == "System.String System.ReadOnlySpan<T>.ToString()")
            {
                conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.ReadOnlySpanToString));
            }
            else if (rule.MethodSignature == "System.String System.Memory<T>.ToString()")
            {
                conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.MemoryToString));
            }
            else if (rule.MethodSignature == "System.String System.ReadOnlyMemory<T>.ToString()")
            {
                conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.ReadOnlyMemoryToString));
            }

            // For example, a rule for XmlReader.get_Name gets the event-limit and interned-strings
            // conditions, so the count is 2 and the composite is returned.
            if (conditions.Count == 1)
            {
                return conditions[0];
            }

            var condition = new CompositeBeforeCreateTraceCondition(conditions);
            return condition;
        }

        /// <summary>
        /// Each of these instances is shared by every condition this factory builds, while the
        /// pattern conditions are created anew on each call.
        /// </summary>
        private readonly IBeforeCreateTraceCondition _alwaysPropagateCondition = new AlwaysPropagate();
        private readonly IBeforeCreateTraceCondition _eventLimitCondition = new EventLimitReached();
        private readonly IBeforeCreateTraceCondition _ignoreHostHeaderCondition = new IgnoreHostHeader();
        private readonly IBeforeCreateTraceCondition _ignoreNumericServerVariables = new IgnoreNumericServerVariablesForString();
        private readonly IBeforeCreateTraceCondition _ignoreServerVariableKeys = new IgnoreServerVariableKeys();
        private readonly IBeforeCreateTraceCondition _ignoreInternedStrings = new IgnoreInternedStrings();
    }
}
