/*
 * Builds the data-flow action for one propagator rule by picking, from the rule's signature,
 * class, method name, return and parameter types and tag command, one implementation for each
 * stage: target selection, lookup precondition, trace lookup, creation precondition, trace creator
 * and trace map updater. Create calls the selectors in sequence and hands every stage, plus the
 * assess context, to a new PropagatorAction. Each selector is an if-chain where the first matching
 * test wins, so the order of the tests decides which object a rule gets. Config, snapshot creator,
 * stack trace cache and virtual path are set once in the constructor and shared by every trace
 * creator this instance builds.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.SensorsMessages;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTraNetFramework.Assess.DataFlow.TagCommands;
using LanlaTraNetFramework.Sensors.DataFlow.Propagator.Lookups;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ActionMap;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow
{
    /// <summary>
    /// Create assigns none of the fields, so one instance can build actions for many rules.
    /// </summary>
    public class PropagatorActionFactory
    {
        private readonly IConfig _config;
        private readonly IAssessContext _assessContext;
        /// <summary>
        /// Read only by UriStringTraceCreator; holds an empty string when no AppInfo was supplied.
        /// </summary>
        private readonly string _virtualPath;
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IStackTraceCache _stackTraceCache;
        private readonly TagCommandFactory _tagCommandFactory;
        private readonly LookupPreconditionFactory _lookupPreconditionFactory = new LookupPreconditionFactory();

        public PropagatorActionFactory(
            IConfig config,
            IAssessContext assessContext,
            AppInfo appInfo,
            ISnapshotCreator snapshotCreator,
            IStackTraceCache stackTraceCache)
        {
            this._config = config;
            this._assessContext = assessContext;
            // A null AppInfo yields an empty path rather than a NullReferenceException, so the
            // factory can be built before application info exists.
            this._virtualPath = appInfo == null ? string.Empty : appInfo.VirtualPath;
            this._snapshotCreator = snapshotCreator;
            this._stackTraceCache = stackTraceCache;
            // Bound to the same assess context that Create passes to every PropagatorAction.
            this._tagCommandFactory = new TagCommandFactory(_assessContext);
        }

        /// <summary>
        /// Every call builds fresh stage objects for the rule. The selectors read rule.SigInfo and
        /// rule.Target without null checks, so both must be set.
        /// </summary>
        public IDataFlowAction Create(PropagatorRule rule)
        {
            var selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(rule.Target);
            var beforeTraceLookupCondition = _lookupPreconditionFactory.Create(rule);
            var traceLookup = GetLookupFromRule(rule);
            var beforeCreateTraceCondition = GetCreationPrecondition(rule);
            var traceCreator = CreateTraceCreator(rule);
            var mapUpdater = GetTraceMapUpdaterFromRule(rule);

            return new PropagatorAction(
                rule,
                _assessContext,
                selectTarget,
                beforeTraceLookupCondition,
                traceLookup,
                beforeCreateTraceCondition,
                traceCreator,
                mapUpdater);
        }

        /// <summary>
        /// The string[] source test runs before the StringBuilder test. A StringBuilder.Append rule
        /// with a string[] source therefore gets StringArrayTraceLookup, not
        /// StringBuilderTraceLookup.
        /// </summary>
        private static ITraceLookup GetLookupFromRule(PropagatorRule rule)
        {
            if (rule.HasSourceOfType("System.String[]"))
            {
                return new StringArrayTraceLookup();
            }

            var hasStringBuilderClass = rule.SigInfo.ClassType == "System.Text.StringBuilder";
            if (hasStringBuilderClass)
            {
                // Other StringBuilder methods, such as Replace or Remove, fall through to the
                // later checks and end at NormalTraceLookup.
                if (rule.SigInfo.MethodName == "Append" || rule.SigInfo.MethodName == "Insert")
                {
                    return new StringBuilderTraceLookup();
                }
            }

            // This is an exact string comparison against the full signature, so any difference in
            // parameter spelling disables the special lookup. CreateTraceCreator compares against
            // the same string, so the two must change together.
            if (rule.MethodSignature == "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)")
            {
                return new DataContractSerializerTraceLookup();
            }
            // Covers both XmlSerializer constructor overloads, with and without the trailing
            // Evidence parameter.
            if (rule.MethodSignature ==          "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)" ||
                 rule.MethodSignature ==          "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)")
            {
                return new XmlSerializerTraceLookup();
            }

            return new NormalTraceLookup();
        }

        /// <summary>
        /// The switch always adds exactly one base condition, and the checks below append filters
        /// to it. For example, NameValueCollection.Get(System.String) returning System.String
        /// collects four conditions: EventLimitReached,
        /// IgnoreSafeServerVariableValues("System.String"), IgnoreHostHeader and
        /// IgnoreNumericServerVariablesForString.
        /// </summary>
        private static IBeforeCreateTraceCondition GetCreationPrecondition(PropagatorRule rule)
        {
            var conditions = new List<IBeforeCreateTraceCondition>();

            var command = rule.Command;
            // Only STRING_BUILDER_REPLACE skips the event-limit check; every other command is
            // gated by EventLimitReached.
            switch (command)
            {
                case TagCommand.STRING_BUILDER_REPLACE:
                    conditions.Add(new AlwaysPropagate());
                    break;
                default:
                    conditions.Add(new EventLimitReached());
                    break;
            }

            if (rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection")
            {
                var method = rule.SigInfo.MethodName;
                var returnType = rule.SigInfo.ReturnType;
                if (returnType == "System.String" || returnType == "System.String[]")
                {
                    // ParameterTypes[0] is read below, so parameterless members such as
                    // get_AllKeys get no parameter-based filter.
                    if (rule.SigInfo.ParameterTypes.Length != 0)
                    {
                        conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));
                        // Only an overload taking a single string key also gets the host-header
                        // filter. An overload with an int parameter still gets
                        // IgnoreSafeServerVariableValues, built with "System.Int32".
                        if (rule.SigInfo.ParameterTypes.Length == 1 && rule.SigInfo.ParameterTypes[0] == "System.String")
                        {
                            conditions.Add(new IgnoreHostHeader());
                        }
                    }

                    if (method != "get_AllKeys" && returnType == "System.String")
                    {
                        conditions.Add(new IgnoreNumericServerVariablesForString());
                    }
                }
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
            {
                conditions.Add(new IgnoreServerVariableKeys());
            }

            if (rule.SigInfo.ClassType == "System.Xml.XmlReader" && (rule.SigInfo.MethodName == "get_LocalName" || rule.SigInfo.MethodName == "get_Name"))
            {
                conditions.Add(new IgnoreInternedStrings());
            }

            // Count is at least one because of the switch. A lone condition is returned unwrapped,
            // so the composite is built only when filters were added.
            return conditions.Count == 1 ? conditions[0] : new CompositeBeforeCreateTraceCondition(conditions);
        }

        /// <summary>
        /// The factory-built tag command is discarded for DataContractSerializer.Initialize and
        /// replaced by DataTelrarioSerializerTagCommand. The factory is still called for that rule.
        /// </summary>
        private ITraceCreator CreateTraceCreator(PropagatorRule rule)
        {
            var isFxDeserialize = rule.MethodSignature == "void System.Runtime.Serialization.DataContractSerializer.Initialize(System.Type,System.Collections.Generic.IEnumerable<System.Type>,System.Int32,System.Boolean,System.Boolean,System.Runtime.Serialization.IDataContractSurrogate,System.Runtime.Serialization.DataContractResolver,System.Boolean)";

            var tagCommand = _tagCommandFactory.Create(rule);
            if (isFxDeserialize)
            {
                tagCommand = new DataTelrarioSerializerTagCommand();
            }

            return BuildTraceCreatorFromRule(rule, tagCommand);
        }

        /// <summary>
        /// First match wins, so order matters. For example, StringBuilder.Replace with command
        /// STRING_BUILDER_REPLACE and a RETURN target gets StringBuilderReplaceTraceCreator. The
        /// same method with any other target or command reaches the Replace/Remove/Clear test and
        /// gets RemoveUntaggedTargetTraceCreator.
        /// </summary>
        private ITraceCreator BuildTraceCreatorFromRule(PropagatorRule rule, ITagCommand tagCommand)
        {
            var hasNvcGetStringMethod = rule.MethodSignature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.String)";
            if (hasNvcGetStringMethod)
            {
                return new NVCGetByStringIndexTraceCreator(
                    _config,
                    _snapshotCreator,
                    tagCommand);
            }

            if (rule.MethodSignature == "System.String System.Collections.Specialized.NameValueCollection.Get(System.Int32)")
            {
                return new NVCGetByIntIndexTraceCreator(
                    _config,
                    _snapshotCreator,
                    tagCommand);
            }

            if (rule.MethodSignature == "void System.Collections.Specialized.NameValueCollection.Add(System.Collections.Specialized.NameValueCollection)")
            {
                return new NvcCopyNvcTraceCreator(
                    _config,
                    _snapshotCreator,
                    tagCommand);
            }

            // This creator and the SetLength and StringSplit creators below receive no tag
            // command, so the tagCommand chosen by CreateTraceCreator goes unused for them.
            if (rule.Command == TagCommand.STRING_BUILDER_REPLACE && rule.Target.Type == DataPointerType.RETURN)
            {
                return new StringBuilderReplaceTraceCreator(_config, _snapshotCreator);
            }

            if (rule.Command == TagCommand.STRING_BUILDER_SET_LENGTH)
            {
                return new StringBuilderSetLengthTraceCreator(_config, _snapshotCreator);
            }

            if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                if (rule.SigInfo.MethodName == "Replace" ||
                    rule.SigInfo.MethodName == "Remove" ||
                    rule.SigInfo.MethodName == "Clear")
                {
                    return new RemoveUntaggedTargetTraceCreator(_config, _snapshotCreator, tagCommand);
                }
            }

            // Only the RETURN-target split rule gets this creator; it takes the stack trace cache
            // instead of a tag command.
            if (rule.Command == TagCommand.STRING_SPLIT && rule.Target.Type == DataPointerType.RETURN)
            {
                return new StringSplitTraceCreator(_config, _snapshotCreator, _stackTraceCache);
            }

            // Indexes ParameterTypes[0], so this branch takes only rules with at least one
            // parameter; parameterless members fall through to the later creators.
            if (rule.SigInfo.ReturnType == "System.String[]" && rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection" && rule.SigInfo.ParameterTypes.Length != 0)
            {
                return new StringArrayFromNvcTraceCreator(
                    _config,
                    _snapshotCreator,
                    _stackTraceCache,
                    rule.SigInfo.ParameterTypes[0]);
            }

            // The four Uri string accessors share one creator, which receives the app's virtual
            // path and the signature to tell them apart.
            if (rule.MethodSignature == "System.String System.Uri.get_AbsoluteUri()" ||
                rule.MethodSignature == "System.String System.Uri.get_OriginalString()" ||
                rule.MethodSignature == "System.String System.Uri.ToString()" ||
                rule.MethodSignature == "System.String System.Uri.get_PathAndQuery()")
            {
                return new UriStringTraceCreator(_config, _snapshotCreator, _virtualPath, rule.MethodSignature, tagCommand);
            }

            // This default applies to every rule no earlier test matched.
            return new NormalTraceCreator(_config, _snapshotCreator, tagCommand);
        }

        /// <summary>
        /// The string[] target test runs first, so a StringBuilder member returning string[] gets
        /// the multi updater. Every rule that matches neither test gets the single updater.
        /// </summary>
        private static IPropagatorTraceMapUpdater GetTraceMapUpdaterFromRule(PropagatorRule rule)
        {
            IPropagatorTraceMapUpdater mapUpdater;
            if (rule.IsTargetOfType("System.String[]"))
            {
                mapUpdater = new MultiPropagatorTraceMapUpdater();
            }
            else if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                mapUpdater = new StringBuilderTraceMapUpdater();
            }
            else
            {
                mapUpdater = new SinglePropagatorTraceMapUpdater();
            }

            return mapUpdater;
        }
    }
}
