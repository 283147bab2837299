/*
 * Picks, for each propagator rule, the checks that may cancel creating a trace for a propagated
 * value. The choice depends on the rule's command, declaring class, return type, parameter types,
 * method name and full signature. Checks that hold no per-rule data are built once and shared by
 * every returned condition. IgnoreSafeServerVariableValues and the span and memory ToString
 * patterns are created on each call.
 */
using LanlaTra.Instrumentation.Policy.DataFlow;
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Product.Assess.Util;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class CreateTraceConditionFactory
    {
        private readonly IBeforeCreateTraceCondition _ignoreInternedStrings;
        private readonly IBeforeCreateTraceCondition _alwaysPropagateCondition = new AlwaysPropagate();
        private readonly IBeforeCreateTraceCondition _eventLimitCondition = new EventLimitReached();
        private readonly IBeforeCreateTraceCondition _ignoreHostHeaderCondition = new IgnoreHostHeader();
        private readonly IBeforeCreateTraceCondition _ignoreNumericServerVariables = new IgnoreNumericServerVariablesForString();
        private readonly IBeforeCreateTraceCondition _ignoreServerVariableKeys = new IgnoreServerVariableKeys();

        /// <summary>
        /// Only IgnoreInternedStrings needs the heuristic, and that check is built once here and
        /// then reused.
        /// </summary>
        public CreateTraceConditionFactory(IStringInterningHeuristic stringInterningHeuristic)
        {
            _ignoreInternedStrings = new IgnoreInternedStrings(stringInterningHeuristic);
        }

        public IBeforeCreateTraceCondition Create(PropagatorRule rule)
        {
            // The early return means these rules skip even the event-limit check.
            if (rule.Command == TagCommand.AlwaysPropagateTrace)
            {
                return _alwaysPropagateCondition;
            }

            // The event-limit check always comes first, so a list with one item means no other
            // check applied.
            var conditions = new List<IBeforeCreateTraceCondition>{ _eventLimitCondition };

            if (rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
            {
                if (rule.SigInfo.ReturnType == "System.String" || rule.SigInfo.ReturnType == "System.String[]")
                {
                    // A parameterless getter gets no checks based on the key. Example: Get(String)
                    // returning String adds the safe-variable, host and numeric checks. Get(Int32)
                    // adds the safe-variable and numeric checks. GetValues(String) returning
                    // String[] adds the safe-variable and host checks.
                    if (rule.SigInfo.ParameterTypes.Length != 0)
                    {
                        conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));
                        if (rule.SigInfo.ParameterTypes.Length == 1 && rule.SigInfo.ParameterTypes[0] == "System.String")
                        {
                            conditions.Add(_ignoreHostHeaderCondition);
                        }
                    }

                    // get_AllKeys is excluded by name, and a String[] return never gets the
                    // numeric check.
                    if (rule.SigInfo.MethodName != "get_AllKeys" && rule.SigInfo.ReturnType == "System.String")
                    {
                        conditions.Add(_ignoreNumericServerVariables);
                    }
                }
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
            {
                conditions.Add(_ignoreServerVariableKeys);
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlReader" && (rule.SigInfo.MethodName == "get_LocalName" || rule.SigInfo.MethodName == "get_Name"))
            {
                conditions.Add(_ignoreInternedStrings);
            }

            // These four signatures exclude each other, so at most one ToString pattern is added.
            // Each call builds a fresh pattern with its own compiled regex.
            if (rule.MethodSignature == "System.String System.Span<T>.ToString()")
            {
                var ignore = IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType
                    .SpanToString);
                conditions.Add(ignore);
            }
            else if (rule.MethodSignature == "System.String System.ReadOnlySpan<T>.ToString()")
            {
                var ignore = IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType
                    .ReadOnlySpanToString);
                conditions.Add(ignore);
            }
            else if (rule.MethodSignature == "System.String System.Memory<T>.ToString()")
            {
                var ignore = IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType
                    .MemoryToString);
                conditions.Add(ignore);
            }
            else if (rule.MethodSignature == "System.String System.ReadOnlyMemory<T>.ToString()")
            {
                var ignore = IgnoreStringReturnPatternFactory.GetPattern(IgnoreStringReturnPatternType
                    .ReadOnlyMemoryToString);
                conditions.Add(ignore);
            }

            // A single condition is returned unwrapped; two or more are wrapped in a composite
            // over the list.
            return conditions.Count == 1
                ? conditions.First()
                : new CompositeBeforeCreateTraceCondition(conditions);
        }
    }
}
