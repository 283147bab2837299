/*
 * Picks the checks that decide, before a propagation creates a trace, whether that propagation
 * should be cancelled. Create maps a PropagatorRule to one IBeforeCreateTraceCondition by matching
 * its command, class type, method name, return and parameter types, or full method signature.
 * Conditions without settings are kept in fields and shared by every rule. Conditions that carry a
 * parameter type or a regex are built afresh on each call.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class CreateTraceConditionFactory
    {
        private readonly IBeforeCreateTraceCondition _alwaysPropagateCondition = new AlwaysPropagate();
        private readonly IBeforeCreateTraceCondition _eventLimitCondition = new EventLimitReached();
        private readonly IBeforeCreateTraceCondition _ignoreHostHeaderCondition = new IgnoreHostHeader();
        private readonly IBeforeCreateTraceCondition _ignoreInternedStrings;
        private readonly IBeforeCreateTraceCondition _ignoreNumericServerVariables = new IgnoreNumericServerVariablesForString();
        private readonly IBeforeCreateTraceCondition _ignoreServerVariableKeys = new IgnoreServerVariableKeys();

        public CreateTraceConditionFactory(IStringInterningHeuristic stringInterningHeuristic)
        {
            _ignoreInternedStrings = new IgnoreInternedStrings(stringInterningHeuristic);
        }

        public IBeforeCreateTraceCondition Create(PropagatorRule rule)
        {
            switch (rule.Command)
            {
                // String-builder replace rules get only the shared always-propagate condition,
                // without the event limit check.
                case TagCommand.REPLACE_STRING_SB:
                    return _alwaysPropagateCondition;
                default:
                    // Every other rule starts with the event limit check, placed ahead of the
                    // conditions that read previousTraces[0].
                    var conditions = new List<IBeforeCreateTraceCondition> {_eventLimitCondition};

                    if (
                        rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection" &&
                        (
                            rule.SigInfo.ReturnType == "System.String" ||
                            rule.SigInfo.ReturnType == "System.String[]"
                        )
                    )
                    {
                        // Example: NameValueCollection.Get(String) returning String gains the
                        // safe-value check for System.String, the host header check and the
                        // numeric check, giving four conditions; Get(Int32) gets the safe-value
                        // check for System.Int32 and the numeric check, giving three.
                        if (rule.SigInfo.ParameterTypes.Length != 0)
                        {
                            conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));

                            if (rule.SigInfo.ParameterTypes.Length == 1 && rule.SigInfo.ParameterTypes[0] == "System.String")
                                conditions.Add(_ignoreHostHeaderCondition);
                        }

                        // get_AllKeys is excluded by name, and String[] returns never reach the
                        // numeric check because it requires a String return.
                        if (rule.SigInfo.MethodName != "get_AllKeys" && rule.SigInfo.ReturnType == "System.String")
                            conditions.Add(_ignoreNumericServerVariables);
                    }

                    if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
                        conditions.Add(_ignoreServerVariableKeys);

                    if (rule.SigInfo.ClassType == "System.Xml.XmlReader" &&
                        (
                            rule.SigInfo.MethodName == "get_LocalName" ||
                            rule.SigInfo.MethodName == "get_Name"
                        )
                    )
                        conditions.Add(_ignoreInternedStrings);

                    // At most one of these four patterns is added, chosen by an exact signature
                    // match.
                    if (rule.MethodSignature == "System.String System.Span<T>.ToString()")
                        conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.SpanToString));
                    else if (rule.MethodSignature == "System.String System.ReadOnlySpan<T>.ToString()")
                        conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.ReadOnlySpanToString));
                    else if (rule.MethodSignature == "System.String System.Memory<T>.ToString()")
                        conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.MemoryToString));
                    else if (rule.MethodSignature == "System.String System.ReadOnlyMemory<T>.ToString()")
                        conditions.Add(IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType.ReadOnlyMemoryToString));

                    // When nothing was added, the lone event limit condition is returned directly
                    // instead of being wrapped in a composite.
                    if (conditions.Count == 1)
                        return conditions[0];

                    return new CompositeBeforeCreateTraceCondition(conditions);
            }
        }
    }
}
