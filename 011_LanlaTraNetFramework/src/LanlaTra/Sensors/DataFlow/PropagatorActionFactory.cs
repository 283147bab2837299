/*
 * Builds the data-flow action for a PropagatorRule. It reads the rule's target, sources, command
 * and signature strings, picks a set of strategy objects from them, and hands those to a new
 * PropagatorAction together with the assess context and sensor state given at construction. The
 * private builders are static and independent of one another: lookup conditions, trace lookup,
 * creation conditions, trace creator and trace map updater. When two or more conditions apply they
 * are wrapped in a composite; a single condition is returned as it is. The factory keeps no
 * per-call state, so Create can be called again for any number of rules.
 */
using System.Collections.Generic;
using DalteNo.Policy;
using LanlaTra.ActionMap;
using LanlaTra.Sensors;
using LanlaTra.DataFlow;
using LanlaTra.Model;

namespace LanlaTra.Sensors.DataFlow {
    public class PropagatorActionFactory {
        /// <summary>
        /// Both fields are only passed through to each PropagatorAction; the factory itself never
        /// reads them.
        /// </summary>
        private readonly IAssessContext _assessContext;
        private readonly SensorsInitState _sensorState;

        public PropagatorActionFactory(IAssessContext assessContext, SensorsInitState sensorState) {
            _assessContext = assessContext;
            _sensorState = sensorState;
        }

        /// <summary>
        /// Runs the five builders on the same rule and returns one new PropagatorAction per call;
        /// nothing is cached between calls.
        /// </summary>
        public IDataFlowAction Create(PropagatorRule rule) {
            var selectTargetFunction = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var beforeLookupCondition = CreateBeforeLookupCondition(rule);
            var lookupMode = CreateTraceLookup(rule);
            var beforeCreateTraceCondition = CreateTraceCreationConditions(rule);
            var traceCreator = CreateTraceCreator(rule);
            var traceMapUpdater = BuildTraceMapUpdater(rule);
            return new PropagatorAction(
                rule,
                _assessContext,
                _sensorState,
                selectTargetFunction,
                beforeLookupCondition,
                lookupMode,
                beforeCreateTraceCondition,
                traceCreator,
                traceMapUpdater
            );
        }

        /// <summary>
        /// The list always starts with IgnoreNullTargetCondition, so it is never empty, and a count
        /// of 1 means only the null check applies. For example, a String[] target adds
        /// IgnoreStringArrayWithOnlyInvalidElements, giving two conditions and therefore a
        /// composite.
        /// </summary>
        private static IBeforeTraceLookupCondition CreateBeforeLookupCondition(PropagatorRule rule) {
            var conditions = new List<IBeforeTraceLookupCondition>
                {new IgnoreNullTargetCondition()};

            if (rule.IsTargetOfType("System.String")) {
                conditions.Add(new IgnoreNullOrEmptyStrings());
                // IgnoreUnchangedStringForStringO2R needs both tests: the declaring class must be
                // System.String, and at least one source must be the this-object.
                if (rule.SigInfo.ClassType == "System.String" && HasThisObjectAsSource(rule)) {
                    conditions.Add(new IgnoreUnchangedStringForStringO2R());
                }

                // The parameter conditions are added before IgnoreInternedStringHeuristic, so the
                // heuristic is always last in the list for string targets.
                AddIgnoreUnchangedStringForParameters(conditions, rule);
                conditions.Add(new IgnoreInternedStringHeuristic());
            }

            if (rule.IsTargetOfType("System.String[]")) {
                conditions.Add(new IgnoreStringArrayWithOnlyInvalidElements());
            }

            return conditions.Count == 1
                ? conditions[0]
                : new CompositeBeforeTraceLookupCondition(conditions);
        }

        /// <summary>
        /// The first match wins. A rule with a String[] source gets StringArrayTraceLookup even
        /// when it is a StringBuilder Append or Insert.
        /// </summary>
        private static ITraceLookup CreateTraceLookup(PropagatorRule rule) {
            if (rule.HasSourceOfType("System.String[]")) {
                return new StringArrayTraceLookup();
            }

            if (rule.SigInfo.ClassType == "System.Text.StringBuilder") {
                if (rule.SigInfo.MethodName == "Append" || rule.SigInfo.MethodName == "Insert") {
                    return new StringBuilderTraceLookup();
                }
            }

            return new NormalTraceLookup();
        }

        /// <summary>
        /// Exactly one of AlwaysPropagate (for REMOVE_PARAM) or EventLimitReached is added first,
        /// so the list is never empty before the signature-specific filters are appended.
        /// </summary>
        private static IBeforeCreateTraceCondition CreateTraceCreationConditions(PropagatorRule rule) {
            var conditions = new List<IBeforeCreateTraceCondition>();
            if (rule.Command == TagCommand.REMOVE_PARAM) {
                conditions.Add(new AlwaysPropagate());
            }
            else {
                conditions.Add(new EventLimitReached());
            }

            if (rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection") {
                if (rule.SigInfo.ReturnType == "System.String" || rule.SigInfo.ReturnType == "System.String[]") {
                    // This guard is needed because the condition reads ParameterTypes[0]; a
                    // parameterless member would otherwise index past the end.
                    if (rule.SigInfo.ParameterTypes.Length > 0) {
                        conditions.Add(
                            new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0])
                        );
                    }

                    // Only String-returning members other than get_AllKeys get the numeric filter.
                    // Example: NameValueCollection.Get(String) returns String and has one
                    // parameter, so the result is EventLimitReached,
                    // IgnoreSafeServerVariableValues("System.String") and
                    // IgnoreNumericServerVariablesForString, wrapped in a composite of three.
                    if (rule.SigInfo.MethodName != "get_AllKeys" && rule.SigInfo.ReturnType == "System.String") {
                        conditions.Add(new IgnoreNumericServerVariablesForString());
                    }
                }
            }

            // This is an exact, whitespace-sensitive match on the whole method signature string.
            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)") {
                conditions.Add(new IgnoreServerVariableKeys());
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlReader") {
                if (rule.SigInfo.MethodName == "get_LocalName" || rule.SigInfo.MethodName == "get_Name") {
                    conditions.Add(new IgnoreInternedStrings());
                }
            }

            return conditions.Count == 1
                ? conditions[0]
                : new CompositeBeforeCreateTraceCondition(conditions);
        }

        /// <summary>
        /// Scans the sources linearly and returns on the first THIS_OBJECT pointer; an empty
        /// Sources array gives false.
        /// </summary>
        private static bool HasThisObjectAsSource(PropagatorRule rule) {
            for (var i = 0; i < rule.Sources.Length; i++) {
                if (rule.Sources[i].Type == DataPointerType.THIS_OBJECT) {
                    return true;
                }
            }

            return false;
        }

        private static void AddIgnoreUnchangedStringForParameters(
            List<IBeforeTraceLookupCondition> conditions,
            PropagatorRule rule
        ) {
            // This only applies when the return value is the target and the return type is String.
            if (rule.Target.Type != DataPointerType.RETURN_VALUE ||
                rule.SigInfo.ReturnType != "System.String"
            ) {
                return;
            }

            // One condition is added for each String-typed parameter source. For a
            // Concat(String,String) rule with parameter sources 0 and 1, two
            // IgnoreUnchangedStringForStringP2R conditions are added, for index 0 and index 1.
            foreach (var source in rule.Sources) {
                if (source.Type != DataPointerType.PARAMETER) {
                    continue;
                }

                // ParameterIndex is used as an index into ParameterTypes, so each parameter
                // source's index must lie within the signature's parameter list.
                if (rule.SigInfo.ParameterTypes[source.ParameterIndex] == "System.String") {
                    conditions.Add(new IgnoreUnchangedStringForStringP2R(source.ParameterIndex));
                }
            }
        }

        /// <summary>
        /// The checks are ordered and the first match wins. For example, a StringBuilder.Replace
        /// rule with REMOVE_PARAM and a return-value target gets StringBuilderReplaceTraceCreator,
        /// because that check comes before the StringBuilder Replace/Remove/Clear branch.
        /// </summary>
        private static ITraceCreator CreateTraceCreator(PropagatorRule rule) {
            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)") {
                return new NVCGetByStringIndexTraceCreator();
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)") {
                return new NVCGetByIntIndexTraceCreator();
            }

            if (rule.MethodSignature == "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)") {
                return new NvcCopyNvcTraceCreator();
            }

            // Matches any class; only the command and the return-value target are checked.
            if (rule.Command == TagCommand.REMOVE_PARAM &&
                rule.Target.Type == DataPointerType.RETURN_VALUE
            ) {
                return new StringBuilderReplaceTraceCreator();
            }

            // SETLENGTH is chosen regardless of the target type or the declaring class.
            if (rule.Command == TagCommand.SETLENGTH) {
                return new StringBuilderSetLengthTraceCreator();
            }

            if (rule.SigInfo.ClassType == "System.Text.StringBuilder") {
                if (rule.SigInfo.MethodName == "Replace" || rule.SigInfo.MethodName == "Remove" || rule.SigInfo.MethodName == "Clear") {
                    return new RemoveUntaggedTargetTraceCreator();
                }
            }

            // STRING_SPLIT with a non-return-value target falls through to the later checks.
            if (rule.Command == TagCommand.STRING_SPLIT &&
                rule.Target.Type == DataPointerType.RETURN_VALUE
            ) {
                return new StringSplitTraceCreator();
            }

            if (rule.SigInfo.ReturnType == "System.String[]" &&
                rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection" &&
                rule.SigInfo.ParameterTypes.Length != 0
            ) {
                // Reads ParameterTypes[0]; parameterless members fall through to the later creators.
                return new StringArrayFromNvcTraceCreator(rule.SigInfo.ParameterTypes[0]);
            }

            // These three exact Uri signatures share one creator.
            if (rule.MethodSignature == "System.String System.Uri.get_AbsoluteUri()" ||
                rule.MethodSignature == "System.String System.Uri.get_OriginalString()" ||
                rule.MethodSignature == "System.String System.Uri.ToString()"
            ) {
                return new UriStringTraceCreator();
            }

            // This is reached when no earlier signature, command or class test matched.
            return new NormalTraceCreator();
        }

        /// <summary>
        /// A String[] target is tested first, so a StringBuilder member with a String[] target gets
        /// MultiPropagatorTraceMapUpdater.
        /// </summary>
        private static IPropagatorTraceMapUpdater BuildTraceMapUpdater(PropagatorRule rule) {
            IPropagatorTraceMapUpdater mapUpdater;
            if (rule.IsTargetOfType("System.String[]")) {
                mapUpdater = new MultiPropagatorTraceMapUpdater();
            }
            else if (rule.SigInfo.ClassType == "System.Text.StringBuilder") {
                mapUpdater = new StringBuilderTraceMapUpdater();
            }
            else {
                mapUpdater = new SinglePropagatorTraceMapUpdater();
            }

            return mapUpdater;
        }
    }
}
