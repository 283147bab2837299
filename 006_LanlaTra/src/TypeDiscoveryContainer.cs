using System;
using System.Collections.Generic;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Autofac.Core;
using Telrario.Antlr.Grammars.TSql;
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Processing;
using DalteNo.Telemetry;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using Telrario.MiniProfiler;
using LanlaTra.Actions;
using LanlaTra.Antlr;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.Assess.DataFlow;
using LanlaTra.Assess.DataFlow.Control;
using LanlaTra.Assess.DataFlow.Control.AspNet;
using LanlaTra.Assess.DataFlow.Custom;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.LookupPreconditions;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Propagation.TraceMapUpdates;
using LanlaTra.Assess.DataFlow.Propagation.UpdatePreconditions;
using LanlaTra.Assess.DataFlow.Source;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.TagCommands.JoinCommands;
using LanlaTra.Assess.DataFlow.Trigger;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.CryptoBadCiphers;
using LanlaTra.Assess.DataFlow.Trigger.CryptoBadMac;
using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Assess.DataFlow.Trigger.Ssrf;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Actions;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects;
using LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Assess.DataFlow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Assess.Findings;
using LanlaTra.Assess.Reporting;
using LanlaTra.Assess.Reporting.HashStrategies;
using LanlaTra.Assess.ResponseAnalysis;
using LanlaTra.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules;
using LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp;
using LanlaTra.Autofac;
using LanlaTra.BackgroundJobs;
using LanlaTra.Client;
using LanlaTra.Configurations;
using LanlaTra.DeadZones;
using LanlaTra.DiagnosticTimings;
using LanlaTra.Exclusions;
using LanlaTra.Insights;
using LanlaTra.Inventory;
using LanlaTra.Inventory.Ldap;
using LanlaTra.Inventory.Mongo;
using LanlaTra.Jobs;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Http;
using LanlaTra.Model.Sampling;
using LanlaTra.Model.Trace;
using LanlaTra.Platform;
using LanlaTra.Platform.Server;
using LanlaTra.Platform.Server.AppServices;
using LanlaTra.Platform.Server.IIS;
using LanlaTra.Platform.Server.NetCore;
using LanlaTra.Platform.Server.Owin;
using LanlaTra.Policy;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Protect;
using LanlaTra.Policy.Protect.Signatures;
using LanlaTra.Profiler;
using LanlaTra.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Protect.Probes;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.Resources;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Cmdinjection;
using LanlaTra.Protect.Rules.Deserialization;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Protect.Rules.MethodTampering;
using LanlaTra.Protect.Rules.Pathtraversal;
using LanlaTra.Protect.Rules.SqlInjection;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers;
using LanlaTra.Protect.Rules.UnsafeFileUpload;
using LanlaTra.Protect.Rules.Xss;
using LanlaTra.Protect.Rules.Xxe;
using LanlaTra.Protect.StructuredDataParsing;
using LanlaTra.Reflection;
using LanlaTra.Registries;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Startup;
using LanlaTra.Telemetry;
using LanlaTra.Telemetry.Data.Getters;
using LanlaTra.Telemetry.StartupMetrics;
using LanlaTra.Telemetry.StatusReports.TagGenerators;
using LanlaTra.Utilities;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;

namespace LanlaTra {
  /// <summary>
  /// A static container with a bunch of type discovery information
  /// </summary>
  public static class TypeDiscoveryContainer {
    /// <summary>
    /// The default container of explicitly registered interfaces to their implementations.
    /// </summary>
    public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } = new Dictionary<Type, Type> {
      { typeof(IParseTreeWalkerMultiplexer), typeof(ParseTreeWalkerMultiplexer) },
      { typeof(IAppArchivedHandler), typeof(AppArchivedHandler) },
      { typeof(IApplicationActivityTracker), typeof(ApplicationActivityTracker) },
      { typeof(IAssemblyTracker), typeof(AssemblyTracker) },
      { typeof(IAssessContext), typeof(AssessContext) },
      { typeof(IBackgroundFindingsManager), typeof(BackgroundFindingsManager) },
      { typeof(IAspNetValidatorReflector), typeof(AspNetValidatorReflector) },
      { typeof(IPropagationTraceBuilder), typeof(PropagationTraceBuilder) },
      { typeof(ITraceCreatorFactory), typeof(TraceCreatorFactory) },
      { typeof(ITraceLookupFactory), typeof(TraceLookupFactory) },
      { typeof(ISourceEventBuilder), typeof(SourceEventBuilder) },
      { typeof(ITriggerEventBuilder), typeof(TriggerEventBuilder) },
      { typeof(IVulnerabilityBuilder), typeof(VulnerabilityBuilder) },
      { typeof(ICryptoBadCiphersEvaluatorFactory), typeof(CryptoBadCiphersEvaluatorFactory) },
      { typeof(ISymmetricAlgorithmCreateValidator), typeof(SymmetricAlgorithmCreateValidator) },
      { typeof(ICryptoBadMacEvaluatorFactory), typeof(CryptoBadMacEvaluatorFactory) },
      { typeof(IHashAlgorithmCreateTriggerEvaluator), typeof(HashAlgorithmCreateTriggerEvaluator) },
      { typeof(IBeforeTriggerEvaluationFactory), typeof(BeforeTriggerEvaluationFactory) },
      { typeof(ISsrfEvaluatorFactory), typeof(SsrfEvaluatorFactory) },
      { typeof(IColumnTaintRegistry), typeof(ColumnTaintRegistry) },
      { typeof(IStoredXssManager), typeof(StoredXssManager) },
      { typeof(IStoredXssSqlAnalyzer), typeof(StoredXssSqlAnalyzer) },
      { typeof(IVulnerabilityExclusionManager), typeof(VulnerabilityExclusionManager) },
      { typeof(ILegacyXmlSettingsValidator), typeof(LegacyXmlSettingsValidator) },
      { typeof(IXmlDocumentReflector), typeof(XmlDocumentReflector) },
      { typeof(IXmlReaderSettingsDtdEvaluator), typeof(XmlReaderSettingsDtdEvaluator) },
      { typeof(IXmlTextReaderReflector), typeof(XmlTextReaderReflector) },
      { typeof(IVulnerabilityReporter), typeof(VulnerabilityReporter) },
      { typeof(IResponseAnalyzer), typeof(ResponseAnalyzer) },
      { typeof(IResponseRuleExclusionManager), typeof(ResponseRuleExclusionManager) },
      { typeof(IBodyAnalyzer), typeof(BodyAnalyzer) },
      { typeof(ICookieAnalyzer), typeof(CookieAnalyzer) },
      { typeof(ICookieParser), typeof(CookieParser) },
      { typeof(ICspInstructionFactory), typeof(CspInstructionFactory) },
      { typeof(ICspSettingValueFinder), typeof(CspSettingValueFinder) },
      { typeof(IFrameBreakingHeaderInspector), typeof(FrameBreakingHeaderInspector) },
      { typeof(IHeadersAnalyzer), typeof(HeadersAnalyzer) },
      { typeof(IScopeFactory), typeof(ScopeFactory) },
      { typeof(ITrayAppUpdateMessageFactory), typeof(TrayAppUpdateMessageFactory) },
      { typeof(IBaseTelrarioHost), typeof(BaseTelrarioHost) },
      { typeof(INamedPipeClient), typeof(NamedPipeClient) },
      { typeof(ISensorsConfigurationChangeTracker), typeof(SensorsConfigurationChangeTracker) },
      { typeof(IProfilerStepFactory), typeof(ProfilerStepFactory) },
      { typeof(IWrappedTimingConfig), typeof(WrappedTimingConfig) },
      { typeof(IExclusionManager), typeof(ExclusionManager) },
      { typeof(IInsightsLogWriter), typeof(InsightsLogWriter) },
      { typeof(ILdapUriHelper), typeof(LdapUriHelper) },
      { typeof(IMongoClientReflector), typeof(MongoClientReflector) },
      { typeof(IMongoClientWrapper), typeof(MongoClientWrapper) },
      { typeof(IMongoClientSettingsWrapper), typeof(MongoClientSettingsWrapper) },
      { typeof(IMongoServerAddressWrapper), typeof(MongoServerAddressWrapper) },
      { typeof(IMongoDbComponentBuilder), typeof(MongoDbComponentBuilder) },
      { typeof(ISnapshotCreator), typeof(SnapshotCreator) },
      { typeof(IRequestDataConverter), typeof(RequestDataConverter) },
      { typeof(IRequestSamplingCache), typeof(RequestSamplingCache) },
      { typeof(IStackFrameResolver), typeof(StackFrameResolver) },
      { typeof(IStackTraceCache), typeof(StackTraceCache) },
      { typeof(IStackTraceKeyCreator), typeof(StackTraceKeyCreator) },
      { typeof(ISensorsApplicationInfoFactory), typeof(SensorsApplicationInfoFactory) },
      { typeof(ISensorsEnvironment), typeof(SensorsEnvironment) },
      { typeof(IServerPathFactory), typeof(ServerPathFactory) },
      { typeof(IAgentPolicyBuilder), typeof(AgentPolicyBuilder) },
      { typeof(IControlRuleBuilder), typeof(ControlRuleBuilder) },
      { typeof(IPolicyParser), typeof(PolicyParser) },
      { typeof(IPolicyResourceHelper), typeof(PolicyResourceHelper) },
      { typeof(ITeamServerRulesHelper), typeof(TeamServerRulesHelper) },
      { typeof(IInstrumentationState), typeof(InstrumentationState) },
      { typeof(IPolicyExporter), typeof(PolicyExporter) },
      { typeof(IProfilerPathProvider), typeof(ProfilerPathProvider) },
      { typeof(IProbeAnalysisQueue), typeof(ProbeAnalysisQueue) },
      { typeof(IProtectDataSanitizer), typeof(ProtectDataSanitizer) },
      { typeof(IProtectManager), typeof(ProtectManager) },
      { typeof(IProtectSampleRecorder), typeof(ProtectSampleRecorder) },
      { typeof(IAttackListener), typeof(AttackListener) },
      { typeof(IBotBlockingHandler), typeof(BotBlockingHandler) },
      { typeof(IIpDenylistHandler), typeof(IpDenylistHandler) },
      { typeof(IVirtualPatchHandler), typeof(VirtualPatchHandler) },
      { typeof(ISearcherSettingsLoader), typeof(SearcherSettingsLoader) },
      { typeof(IProcessStartInfoHelper), typeof(ProcessStartInfoHelper) },
      { typeof(IPathTraversalInputTracingProtectRule), typeof(PathTraversalInputTracingProtectRule) },
      { typeof(IProtectFeaturesEvaluator), typeof(ProtectFeaturesEvaluator) },
      { typeof(IProtectRuleModeEvaluator), typeof(ProtectRuleModeEvaluator) },
      { typeof(IExecuteSemanticAnalysisDecider), typeof(ExecuteSemanticAnalysisDecider) },
      { typeof(IConditionFactory), typeof(ConditionFactory) },
      { typeof(IFlowControlFactory), typeof(FlowControlFactory) },
      { typeof(IFunctionFactory), typeof(FunctionFactory) },
      { typeof(IOperatorFactory), typeof(OperatorFactory) },
      { typeof(ISemanticSqlAnalyzer), typeof(SemanticSqlAnalyzer) },
      { typeof(ISemanticSqlRulesProcessor), typeof(SemanticSqlRulesProcessor) },
      { typeof(IIDtdEntityInfoReflector), typeof(IDtdEntityInfoReflector) },
      { typeof(IXmlContextAccessor), typeof(XmlContextAccessor) },
      { typeof(IXmlTextReaderImplReflector), typeof(XmlTextReaderImplReflector) },
      { typeof(IXXEProtectRule), typeof(XXEProtectRule) },
      { typeof(IStructuredDataInputParser), typeof(StructuredDataInputParser) },
      { typeof(IIndexAccessor), typeof(IndexAccessor) },
      { typeof(IIndexAccessorFactory), typeof(IndexAccessorFactory) },
      { typeof(IMethodInfoAccessor), typeof(MethodInfoAccessor) },
      { typeof(IObjectAccessorFactory), typeof(ObjectAccessorFactory) },
      { typeof(IRangeAccessor), typeof(RangeAccessor) },
      { typeof(IRangeAccessorFactory), typeof(RangeAccessorFactory) },
      { typeof(IDiscoveredRouteRepository), typeof(DiscoveredRouteRepository) },
      { typeof(IRouteSignatureBuilder), typeof(RouteSignatureBuilder) },
      { typeof(IPropAndFieldInfoCache), typeof(PropAndFieldInfoCache) },
      { typeof(IDataMaskingManager), typeof(DataMaskingManager) },
      { typeof(IProtectLogsManager), typeof(ProtectLogsManager) },
      { typeof(ISecurityFileLogger), typeof(SecurityFileLogger) },
      { typeof(ISyslogLogger), typeof(SyslogLogger) },
      { typeof(ITraceMap), typeof(TraceMap) },
      { typeof(IDelegateHelper), typeof(DelegateHelper) },
      { typeof(IExportsHelper), typeof(ExportsHelper) },
      { typeof(IStackTraceProvider), typeof(StackTraceProvider) },
      { typeof(IActionMapCreator), typeof(ActionMapCreator) },
      { typeof(IAppAnalysisDecider), typeof(AppAnalysisDecider) },
      { typeof(IApplicationStartReporter), typeof(ApplicationStartReporter) },
      { typeof(IComponentInitializer), typeof(ComponentInitializer) },
      { typeof(IPolicyProvider), typeof(PolicyProvider) },
      { typeof(ISensorsInitializer), typeof(SensorsInitializer) },
      { typeof(IServerStartReporter), typeof(ServerStartReporter) },
      { typeof(ITrayUpdater), typeof(TrayUpdater) },
      { typeof(IAppFrameworkVersionTracker), typeof(AppFrameworkVersionTracker) },
      { typeof(IAssemblyVersionFinder), typeof(AssemblyVersionFinder) },
      { typeof(IAssessDisabledRulesGetter), typeof(AssessDisabledRulesGetter) },
      { typeof(IIsOwinHostedGetter), typeof(IsOwinHostedGetter) },
      { typeof(IServerPathGetter), typeof(ServerPathGetter) },
      { typeof(IAgentStartupMetricsFetcher), typeof(AgentStartupMetricsFetcher) },
      { typeof(ICatPrinter), typeof(CatPrinter) },
      { typeof(ILoggingExtensions), typeof(LoggingExtensions) }
    };

    /// <summary>
    /// Contains a mapping of service type to a readOnlyCollection of discovered implementations
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } = new Dictionary<Type, IReadOnlyCollection<Type>> {
      { typeof(IDataFlowAction), new HashSet<Type> { 
        typeof(DisableRuleAction),
        typeof(DoNothingAction),
        typeof(ControlAspValidator),
        typeof(XmlSerializerCallbackAction),
        typeof(PropagatorAction),
        typeof(SourceAction),
        typeof(ComposableTriggerAction),
        typeof(StoredXssReaderAction),
        typeof(StoredXssReaderCreatedAction),
        typeof(DatabaseComponentAction),
        typeof(LdapComponentAction),
        typeof(MongoDbComponentAction),
        typeof(TechnologyAction),
        typeof(WebServiceComponentAction)
      }}, 
      { typeof(IAntlrErrorListener<>), new HashSet<Type> {
        typeof(AntlerErrorListener<>)
      }},
      { typeof(ICharStream), new HashSet<Type> {
        typeof(CaseInsensitiveAntlrInputStream)
      }},
      { typeof(IIntStream), new HashSet<Type> {
        typeof(CaseInsensitiveAntlrInputStream)
      }},
      { typeof(IParseTreeWalkerMultiplexer), new HashSet<Type> {
        typeof(ParseTreeWalkerMultiplexer)
      }},
      { typeof(IAppArchivedHandler), new HashSet<Type> {
        typeof(AppArchivedHandler)
      }},
      { typeof(IApplicationActivityTracker), new HashSet<Type> {
        typeof(ApplicationActivityTracker)
      }},
      { typeof(IAssemblyTracker), new HashSet<Type> {
        typeof(AssemblyTracker)
      }},
      { typeof(IBackgroundJob), new HashSet<Type> {
        typeof(SendApplicationActivityJob),
        typeof(SendApplicationInventoryJob),
        typeof(SendApplicationUpdateJob),
        typeof(SendLibraryUsageReportJob),
        typeof(SendPotentialControlsJob),
        typeof(SendServerActivityJob),
        typeof(SendBackgroundFindingsJob),
        typeof(GetLibrariesFromProfilerJob),
        typeof(PopulateServerSupplementalDataJob),
        typeof(RequestSamplingCacheCleanupJob),
        typeof(SendHeartbeatJob),
        typeof(TrayAppUpdateJob),
        typeof(LogCleanupJob),
        typeof(AgentStartupMetricsJob)
      }},
      { typeof(IAssessContext), new HashSet<Type> {
        typeof(AssessContext)
      }},
      { typeof(IBackgroundFindingsManager), new HashSet<Type> {
        typeof(BackgroundFindingsManager)
      }},
      { typeof(IAspNetValidatorReflector), new HashSet<Type> {
        typeof(AspNetValidatorReflector)
      }},
      { typeof(ITraceCreator), new HashSet<Type> {
        typeof(ValidatorTraceCreator),
        typeof(NormalTraceCreator),
        typeof(NvcCopyNvcTraceCreator),
        typeof(NVCGetByIntIndexTraceCreator),
        typeof(NVCGetByStringIndexTraceCreator),
        typeof(RemoveUntaggedTargetTraceCreator),
        typeof(StringArrayFromNvcTraceCreator),
        typeof(StringBuilderReplaceTraceCreator),
        typeof(StringBuilderSetLengthTraceCreator),
        typeof(StringSplitTraceCreator),
        typeof(UriStringTraceCreator)
      }},
      { typeof(IBeforeCreateTraceCondition), new HashSet<Type> {
        typeof(AlwaysPropagate),
        typeof(CompositeBeforeCreateTraceCondition),
        typeof(EventLimitReached),
        typeof(IgnoreHostHeader),
        typeof(IgnoreInternedStrings),
        typeof(IgnoreNumericServerVariablesForString),
        typeof(IgnoreSafeServerVariableValues),
        typeof(IgnoreServerVariableKeys),
        typeof(IgnoreStringReturnPattern)
      }},
      { typeof(IPropagationTraceBuilder), new HashSet<Type> {
        typeof(PropagationTraceBuilder)
      }},
      { typeof(ITraceCreatorFactory), new HashSet<Type> {
        typeof(TraceCreatorFactory)
      }},
      { typeof(IBeforeTraceLookupCondition), new HashSet<Type> {
        typeof(CancelOnFalseBoolReturn),
        typeof(CompositeBeforeTraceLookupCondition),
        typeof(IgnoreEmptyStringSourceCondition),
        typeof(IgnoreInternedStringHeuristic),
        typeof(IgnoreNullOrEmptyTargetCondition),
        typeof(IgnoreNullTargetCondition),
        typeof(IgnoreStringArrayWithOnlyInvalidElements),
        typeof(IgnoreUnchangedStringForStringO2R),
        typeof(IgnoreUnchangedStringForStringP2R)
      }},
      { typeof(ITraceLookup), new HashSet<Type> {
        typeof(NormalTraceLookup),
        typeof(StringArrayTraceLookup),
        typeof(StringBuilderTraceLookup),
        typeof(XmlSerializerTraceLookup)
      }},
      { typeof(ITraceLookupFactory), new HashSet<Type> {
        typeof(TraceLookupFactory)
      }},
      { typeof(IPropagatorTraceMapUpdater), new HashSet<Type> {
        typeof(DoNothingMapUpdater),
        typeof(MultiPropagatorTraceMapUpdater),
        typeof(SanitizerTraceMapUpdater),
        typeof(SinglePropagatorTraceMapUpdater),
        typeof(StringBuilderTraceMapUpdater)
      }},
      { typeof(ITraceUpdatePrecondition), new HashSet<Type> {
        typeof(AlwaysUpdatePrecondition),
        typeof(StackDenyListPrecondition)
      }},
      { typeof(ISourceCancelCondition), new HashSet<Type> {
        typeof(IgnoreWcfClientSources),
        typeof(StackDenylistCancelCondition)
      }},
      { typeof(ISourceEventBuilder), new HashSet<Type> {
        typeof(SourceEventBuilder)
      }},
      { typeof(ISourceStrategy), new HashSet<Type> {
        typeof(CookieValueSourceStrategy),
        typeof(DeserializerSourceStrategy),
        typeof(EnumerableStringSourceStrategy),
        typeof(KeyValuePairSourceStrategy),
        typeof(NameValueCollectionSourceStrategy),
        typeof(ObjectSourceStrategy),
        typeof(RawUrlSourceStrategy),
        typeof(StringArraySourceStrategy),
        typeof(StringSourceStrategy),
        typeof(StringWithSourceNameStrategy),
        typeof(UriSourceStrategy),
        typeof(WrappedDeserializerSourceStrategy)
      }},
      { typeof(ITagCommand), new HashSet<Type> {
        typeof(AppendSubsetTagCommand),
        typeof(AppendTagCommand),
        typeof(ClearTagCommand),
        typeof(ConcatArrayTagCommand),
        typeof(ConcatTagCommand),
        typeof(ControlTagCommand),
        typeof(CopyToTagCommand),
        typeof(DoNothingTagCommand),
        typeof(ExpandPastIndexTagCommand),
        typeof(ExpandTagCommand),
        typeof(ExpandToSubsetTagCommand),
        typeof(IndexTagCommand),
        typeof(InsertRepeatTagCommand),
        typeof(InsertSubsetTagCommand),
        typeof(InsertTagCommand),
        typeof(JoinCommaTagCommand),
        typeof(JoinSubsetTagCommand),
        typeof(JoinTagCommand),
        typeof(PathCombineTagCommand),
        typeof(KeepTagCommand),
        typeof(MapPathTagCommand),
        typeof(OffsetTagCommand),
        typeof(PadLeftCommand),
        typeof(RangeSubsetTagCommand),
        typeof(RemoveTagCommand),
        typeof(ReplaceCharTagCommand),
        typeof(ReplaceStringBuilderCharTagCommand),
        typeof(ReplaceStringBuilderStringTagCommand),
        typeof(ReplaceStringTagCommand),
        typeof(SourceTagCommand),
        typeof(StringBuilderSetLengthCommand),
        typeof(SubsetOneTagCommand),
        typeof(SubsetParameterTagCommand),
        typeof(SubsetThisTagCommand),
        typeof(SubsetZeroTagCommand)
      }},
      { typeof(ITriggerEventBuilder), new HashSet<Type> {
        typeof(TriggerEventBuilder)
      }},
      { typeof(IVulnerabilityBuilder), new HashSet<Type> {
        typeof(VulnerabilityBuilder),
        typeof(XssVulnerabilityBuilder)
      }},
      { typeof(ICryptoBadCiphersEvaluatorFactory), new HashSet<Type> {
        typeof(CryptoBadCiphersEvaluatorFactory)
      }},
      { typeof(ISymmetricAlgorithmCreateValidator), new HashSet<Type> {
        typeof(SymmetricAlgorithmCreateValidator)
      }},
      { typeof(ITriggerEvaluator), new HashSet<Type> {
        typeof(SymmetricAlgorithmCreateValidator),
        typeof(HashAlgorithmCreateTriggerEvaluator),
        typeof(DefaultTriggerEvaluator),
        typeof(NeverSatisfiedTriggerEvaluator),
        typeof(SsrfTriggerEvaluator),
        typeof(UntrustedDeserializationTriggerEvaluator),
        typeof(XxeSetXmlResolverTriggerEvaluator),
        typeof(XxeTriggerEvaluator)
      }},
      { typeof(ICryptoBadMacEvaluatorFactory), new HashSet<Type> {
        typeof(CryptoBadMacEvaluatorFactory)
      }},
      { typeof(IHashAlgorithmCreateTriggerEvaluator), new HashSet<Type> {
        typeof(HashAlgorithmCreateTriggerEvaluator)
      }},
      { typeof(IBeforeTriggerEvaluationFactory), new HashSet<Type> {
        typeof(BeforeTriggerEvaluationFactory)
      }},
      { typeof(IBeforeTriggerEvaluation), new HashSet<Type> {
        typeof(CancelOnHeaderCheckingEnabled)
      }},
      { typeof(ISsrfUrlEvaluator), new HashSet<Type> {
        typeof(ObjectUrlEvaluator),
        typeof(StringUrlEvaluator),
        typeof(UriUrlEvaluator)
      }},
      { typeof(ISsrfEvaluatorFactory), new HashSet<Type> {
        typeof(SsrfEvaluatorFactory)
      }},
      { typeof(IStoredXssSqlAnalyzer), new HashSet<Type> {
        typeof(CachingStoredXssSqlAnalyzer),
        typeof(StoredXssSqlAnalyzer)
      }},
      { typeof(IColumnTaintRegistry), new HashSet<Type> {
        typeof(ColumnTaintRegistry)
      }},
      { typeof(ITSqlParserListener), new HashSet<Type> {
        typeof(MergeStatementListener),
        typeof(SelectStatementListener),
        typeof(SingleInsertStatementListener),
        typeof(UpdateStatementListener),
        typeof(ExpressionSqlListener),
        typeof(FunctionSqlListener),
        typeof(StatementSqlListener),
        typeof(UnionSqlListener)
      }},
      { typeof(IStoredXssSqlListener), new HashSet<Type> {
        typeof(MergeStatementListener),
        typeof(SelectStatementListener),
        typeof(SingleInsertStatementListener),
        typeof(UpdateStatementListener)
      }},
      { typeof(IParseTreeListener), new HashSet<Type> {
        typeof(MergeStatementListener),
        typeof(SelectStatementListener),
        typeof(SingleInsertStatementListener),
        typeof(UpdateStatementListener),
        typeof(ExpressionSqlListener),
        typeof(FunctionSqlListener),
        typeof(StatementSqlListener),
        typeof(UnionSqlListener)
      }},
      { typeof(IStoredXssSqlDialect), new HashSet<Type> {
        typeof(LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql.TSqlDialect)
      }},
      { typeof(IStoredXssManager), new HashSet<Type> {
        typeof(StoredXssManager)
      }},
      { typeof(IUntrustedDeserializationValidator), new HashSet<Type> {
        typeof(FormatterValidator),
        typeof(JsonNetSerializerValidator)
      }},
      { typeof(IVulnerabilityExclusionManager), new HashSet<Type> {
        typeof(VulnerabilityExclusionManager)
      }},
      { typeof(IDtdAllowedDetector), new HashSet<Type> {
        typeof(AlwaysFalseDtdDetector),
        typeof(VersionOnlyDtdDetector),
        typeof(XmlDocDtdDetector),
        typeof(XmlReaderSettingDtdDetector),
        typeof(XmlReaderWithResolverDtdDetector)
      }},
      { typeof(ILegacyXmlSettingsValidator), new HashSet<Type> {
        typeof(LegacyXmlSettingsValidator)
      }},
      { typeof(IXmlDocumentReflector), new HashSet<Type> {
        typeof(XmlDocumentReflector)
      }},
      { typeof(IXmlReaderSettingsDtdEvaluator), new HashSet<Type> {
        typeof(XmlReaderSettingsDtdEvaluator)
      }},
      { typeof(IXmlTextReaderReflector), new HashSet<Type> {
        typeof(XmlTextReaderReflector)
      }},
      { typeof(IFindingCache), new HashSet<Type> {
        typeof(FindingHashTable),
        typeof(SimpleFindingCache)
      }},
      { typeof(IHashStrategy), new HashSet<Type> {
        typeof(CryptoHashStrategy),
        typeof(DataFlowHashStrategy),
        typeof(FileHashStrategy),
        typeof(LegacyStrategy),
        typeof(ResponseHashStrategy),
        typeof(TriggerHashStrategy)
      }},
      { typeof(IVulnerabilityHeaderHelper), new HashSet<Type> {
        typeof(DoNothingVulnerabilityHeaderHelper)
      }},
      { typeof(IVulnerabilityReporter), new HashSet<Type> {
        typeof(VulnerabilityReporter),
        typeof(WrappedVulnerabilityReporter)
      }},
      { typeof(IServerHeadersProvider), new HashSet<Type> {
        typeof(DoNothingServerHeadersProvider)
      }},
      { typeof(IResponseAnalyzer), new HashSet<Type> {
        typeof(ResponseAnalyzer),
        typeof(WrappedResponseAnalyzer)
      }},
      { typeof(IResponseRuleExclusionManager), new HashSet<Type> {
        typeof(ResponseRuleExclusionManager)
      }},
      { typeof(IBodyRule), new HashSet<Type> {
        typeof(AutoCompleteMissingRule),
        typeof(CacheControlRule),
        typeof(ExclusionAwareBodyRule),
        typeof(ParameterPollutionRule)
      }},
      { typeof(IBodyAnalyzer), new HashSet<Type> {
        typeof(BodyAnalyzer)
      }},
      { typeof(ICookieAnalyzer), new HashSet<Type> {
        typeof(CookieAnalyzer)
      }},
      { typeof(ICookieParser), new HashSet<Type> {
        typeof(CookieParser)
      }},
      { typeof(ISetCookieRule), new HashSet<Type> {
        typeof(ExclusionsAwareSetCookieRule),
        typeof(HttpOnlyCookieRule),
        typeof(SecureCookieRule),
        typeof(SecureSessionCookieRule)
      }},
      { typeof(IHeaderRule), new HashSet<Type> {
        typeof(ClickJackingRule),
        typeof(CspHeaderInsecureRule),
        typeof(CspHeaderMissingRule),
        typeof(ExclusionsAwareHeaderRule),
        typeof(HstsHeaderRule),
        typeof(InsecureAuthenticationRule),
        typeof(XContentTypeHeaderMissingRule),
        typeof(XXssProtectionHeaderRule)
      }},
      { typeof(ICspInstructionFactory), new HashSet<Type> {
        typeof(CspInstructionFactory)
      }},
      { typeof(ICspSettingValueFinder), new HashSet<Type> {
        typeof(CspSettingValueFinder)
      }},
      { typeof(IFrameBreakingHeaderInspector), new HashSet<Type> {
        typeof(FrameBreakingHeaderInspector)
      }},
      { typeof(IHeadersAnalyzer), new HashSet<Type> {
        typeof(HeadersAnalyzer)
      }},
      { typeof(IScopeFactory), new HashSet<Type> {
        typeof(ScopeFactory)
      }},
      { typeof(ITrayAppUpdateMessageFactory), new HashSet<Type> {
        typeof(TrayAppUpdateMessageFactory)
      }},
      { typeof(IBaseTelrarioHost), new HashSet<Type> {
        typeof(BaseTelrarioHost)
      }},
      { typeof(INamedPipeClient), new HashSet<Type> {
        typeof(NamedPipeClient)
      }},
      { typeof(ITrayMessageClient), new HashSet<Type> {
        typeof(NoOpTrayMessageClient)
      }},
      { typeof(ISensorsConfigurationChangeTracker), new HashSet<Type> {
        typeof(SensorsConfigurationChangeTracker)
      }},
      { typeof(ISensorPlugin), new HashSet<Type> {
        typeof(DeadZonePlugin),
        typeof(ProtectEventController),
        typeof(EventControllerCommon)
      }},
      { typeof(IProfilerStepFactory), new HashSet<Type> {
        typeof(ProfilerAssessStepFactory),
        typeof(ProfilerProtectStepFactory),
        typeof(ProfilerStepFactory)
      }},
      { typeof(IApplicationStartReporter), new HashSet<Type> {
        typeof(WrappedApplicationStartReporter),
        typeof(ApplicationStartReporter)
      }},
      { typeof(IAttackListener), new HashSet<Type> {
        typeof(WrappedAttackListener),
        typeof(AttackListener)
      }},
      { typeof(IComponentInitializer), new HashSet<Type> {
        typeof(WrappedComponentInitializer),
        typeof(ComponentInitializer)
      }},
      { typeof(ILoggingConfigurationBridge), new HashSet<Type> {
        typeof(WrappedLoggingConfigurationBridge)
      }},
      { typeof(IPolicyExporter), new HashSet<Type> {
        typeof(WrappedPolicyExporter),
        typeof(PolicyExporter)
      }},
      { typeof(IPolicyProvider), new HashSet<Type> {
        typeof(WrappedPolicyProvider),
        typeof(PolicyProvider)
      }},
      { typeof(IProcessingServerManager), new HashSet<Type> {
        typeof(WrappedProcessingServerManager)
      }},
      { typeof(IProtectManager), new HashSet<Type> {
        typeof(WrappedProtectManager),
        typeof(ProtectManager)
      }},
      { typeof(ISensorsInitializer), new HashSet<Type> {
        typeof(WrappedSensorsInitializer),
        typeof(SensorsInitializer)
      }},
      { typeof(IServerStartReporter), new HashSet<Type> {
        typeof(WrappedServerStartReporter),
        typeof(ServerStartReporter)
      }},
      { typeof(IWrappedTimingConfig), new HashSet<Type> {
        typeof(WrappedTimingConfig)
      }},
      { typeof(IExclusionManager), new HashSet<Type> {
        typeof(ExclusionManager)
      }},
      { typeof(IInsightsLogWriter), new HashSet<Type> {
        typeof(InsightsLogWriter)
      }},
      { typeof(ILdapUriHelper), new HashSet<Type> {
        typeof(LdapUriHelper)
      }},
      { typeof(IMongoClientReflector), new HashSet<Type> {
        typeof(MongoClientReflector)
      }},
      { typeof(IMongoClientWrapper), new HashSet<Type> {
        typeof(MongoClientWrapper)
      }},
      { typeof(IMongoClientSettingsWrapper), new HashSet<Type> {
        typeof(MongoClientSettingsWrapper)
      }},
      { typeof(IMongoServerAddressWrapper), new HashSet<Type> {
        typeof(MongoServerAddressWrapper)
      }},
      { typeof(IMongoDbComponentBuilder), new HashSet<Type> {
        typeof(MongoDbComponentBuilder)
      }},
      { typeof(ITeamServerConnectionStatus), new HashSet<Type> {
        typeof(LogConnectionStatusToCommunicationLog)
      }},
      { typeof(ISnapshotCreator), new HashSet<Type> {
        typeof(SnapshotCreator)
      }},
      { typeof(IRequestDataConverter), new HashSet<Type> {
        typeof(RequestDataConverter)
      }},
      { typeof(IRequestSamplingCache), new HashSet<Type> {
        typeof(RequestSamplingCache)
      }},
      { typeof(IStackFrameResolver), new HashSet<Type> {
        typeof(StackFrameResolver)
      }},
      { typeof(IStackTraceCache), new HashSet<Type> {
        typeof(StackTraceCache)
      }},
      { typeof(IStackTraceKeyCreator), new HashSet<Type> {
        typeof(StackTraceKeyCreator)
      }},
      { typeof(ISensorsApplicationInfoFactory), new HashSet<Type> {
        typeof(SensorsApplicationInfoFactory)
      }},
      { typeof(ISensorsEnvironment), new HashSet<Type> {
        typeof(SensorsEnvironment)
      }},
      { typeof(IRequestServerInfo), new HashSet<Type> {
        typeof(AzureAppServiceServerInfo),
        typeof(NetCoreServerInfo),
        typeof(UnifiedServerInfo)
      }},
      { typeof(IServerInfoFactory), new HashSet<Type> {
        typeof(AzureAppServiceServerInfoFactory),
        typeof(IISContainerServerInfoFactory),
        typeof(NetCoreServerInfoFactory),
        typeof(OwinServerInfoFactory)
      }},
      { typeof(IServerPathFactory), new HashSet<Type> {
        typeof(ServerPathFactory)
      }},
      { typeof(IAgentPolicyBuilder), new HashSet<Type> {
        typeof(AgentPolicyBuilder)
      }},
      { typeof(IAssessRuleInfo), new HashSet<Type> {
        typeof(CallbackMethodRule),
        typeof(ControlRule),
        typeof(PropagatorRule),
        typeof(SourceRule),
        typeof(TriggerRule)
      }},
      { typeof(IControlRuleBuilder), new HashSet<Type> {
        typeof(ControlRuleBuilder)
      }},
      { typeof(IPolicyParser), new HashSet<Type> {
        typeof(PolicyParser)
      }},
      { typeof(IPolicyResourceHelper), new HashSet<Type> {
        typeof(PolicyResourceHelper)
      }},
      { typeof(IProtectSignatureSet), new HashSet<Type> {
        typeof(CmdInjectionSignatureSet),
        typeof(NetCoreSignatureSet),
        typeof(NetFrameworkRequestBodySignatureSet),
        typeof(PathTraversalSignatureSet),
        typeof(SqlInjectionSignatureSet),
        typeof(UntrustedDeserializationSignatureSet),
        typeof(XxeSignatureSet)
      }},
      { typeof(ITeamServerRulesHelper), new HashSet<Type> {
        typeof(TeamServerRulesHelper)
      }},
      { typeof(IInstrumentationState), new HashSet<Type> {
        typeof(InstrumentationState)
      }},
      { typeof(IProfilerPathProvider), new HashSet<Type> {
        typeof(ProfilerPathProvider)
      }},
      { typeof(IProtectHookBuilder), new HashSet<Type> {
        typeof(CommonProtectHookBuilder)
      }},
      { typeof(IAnalysisCache), new HashSet<Type> {
        typeof(DisabledAnalysisCache)
      }},
      { typeof(IMethodEnter), new HashSet<Type> {
        typeof(AddParameterEnter),
        typeof(DoNothingEnter),
        typeof(ProcessStartEnter),
        typeof(DeserializationMethodEnter),
        typeof(FileOpenEnter),
        typeof(FileOpenTwoParamsEnter),
        typeof(DbQueryExecuteEnter),
        typeof(EntityFrameworkUnsafeMethodEnter),
        typeof(XmlReadEnter),
        typeof(XxeDtdParseEnter)
      }},
      { typeof(IProtectAfterEventHandler), new HashSet<Type> {
        typeof(BodyParsingEventHandler),
        typeof(DoNothingLeave),
        typeof(FileUploadReturnsFileNameHandler),
        typeof(FileInfoPathResolutionHandler),
        typeof(PathResolutionHandler),
        typeof(DtdEventHandler)
      }},
      { typeof(IProcessingServer), new HashSet<Type> {
        typeof(ProbeAnalysisProcessingServer)
      }},
      { typeof(IProbeAnalysisQueue), new HashSet<Type> {
        typeof(ProbeAnalysisQueue)
      }},
      { typeof(IProtectDataSanitizer), new HashSet<Type> {
        typeof(ProtectDataSanitizer)
      }},
      { typeof(IProtectSampleRecorder), new HashSet<Type> {
        typeof(ProtectSampleRecorder)
      }},
      { typeof(IBotBlockingHandler), new HashSet<Type> {
        typeof(BotBlockingHandler)
      }},
      { typeof(IIpDenylistHandler), new HashSet<Type> {
        typeof(IpDenylistHandler)
      }},
      { typeof(IVirtualPatchHandler), new HashSet<Type> {
        typeof(VirtualPatchHandler)
      }},
      { typeof(IResourceLoader), new HashSet<Type> {
        typeof(LocalResourceLoader)
      }},
      { typeof(ISearcherSettingsLoader), new HashSet<Type> {
        typeof(SearcherSettingsLoader)
      }},
      { typeof(ICommandTokenizer), new HashSet<Type> {
        typeof(BashCommandTokenizer),
        typeof(WindowsShellCommandTokenizer)
      }},
      { typeof(IInputTracingProtectRule), new HashSet<Type> {
        typeof(CmdInjectionCommandBackdoorsProtectRule),
        typeof(CmdInjectionInputTracingProtectRule),
        typeof(PathTraversalInputTracingProtectRule),
        typeof(SqlInjectionInputTracingProtectRule),
        typeof(UnsafeFileUploadProtectRule),
        typeof(XssInputTracingProtectRule)
      }},
      { typeof(IConfigurableProtectRule), new HashSet<Type> {
        typeof(CmdInjectionCommandBackdoorsProtectRule),
        typeof(CmdInjectionInputTracingProtectRule),
        typeof(CmdInjectionSemanticChainedCommandsProtectRule),
        typeof(CmdInjectionSemanticDangerousPathsProtectRule),
        typeof(UntrustedDeserializationProtectRule),
        typeof(MethodTamperingProtectRule),
        typeof(PathTraversalInputTracingProtectRule),
        typeof(PathTraversalSemanticFileSecurityBypassProtectRule),
        typeof(SqlInjectionInputTracingProtectRule),
        typeof(UnsafeFileUploadProtectRule),
        typeof(XssInputTracingProtectRule),
        typeof(XXEProtectRule)
      }},
      { typeof(IProbeAnalysisProtectRule), new HashSet<Type> {
        typeof(CmdInjectionInputTracingProtectRule),
        typeof(SqlInjectionInputTracingProtectRule)
      }},
      { typeof(IProcessStartInfoHelper), new HashSet<Type> {
        typeof(ProcessStartInfoHelper)
      }},
      { typeof(IProtectEvaluator), new HashSet<Type> {
        typeof(CustomSearcherEvaluator),
        typeof(KeywordEvaluator),
        typeof(PatternEvaluator)
      }},
      { typeof(IRequestListeningProtectRule), new HashSet<Type> {
        typeof(MethodTamperingProtectRule)
      }},
      { typeof(IPathTraversalInputTracingProtectRule), new HashSet<Type> {
        typeof(PathTraversalInputTracingProtectRule)
      }},
      { typeof(IProtectFeaturesEvaluator), new HashSet<Type> {
        typeof(ProtectFeaturesEvaluator)
      }},
      { typeof(IProtectRuleModeEvaluator), new HashSet<Type> {
        typeof(ProtectRuleModeEvaluator)
      }},
      { typeof(ISemanticSqlAnalyzer), new HashSet<Type> {
        typeof(CachingSemanticSqlAnalyzer),
        typeof(SemanticSqlAnalyzer)
      }},
      { typeof(ISqlConstruct), new HashSet<Type> {
        typeof(ExpressionConstruct),
        typeof(FunctionConstruct),
        typeof(StatementConstruct),
        typeof(UnionConstruct)
      }},
      { typeof(ISemanticSqlListener), new HashSet<Type> {
        typeof(ExpressionSqlListener),
        typeof(FunctionSqlListener),
        typeof(StatementSqlListener),
        typeof(UnionSqlListener)
      }},
      { typeof(ISqlSemanticDialect), new HashSet<Type> {
        typeof(LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql.TSqlDialect)
      }},
      { typeof(IExecuteSemanticAnalysisDecider), new HashSet<Type> {
        typeof(ExecuteSemanticAnalysisDecider)
      }},
      { typeof(IConditionFactory), new HashSet<Type> {
        typeof(ConditionFactory)
      }},
      { typeof(IFlowControlFactory), new HashSet<Type> {
        typeof(FlowControlFactory)
      }},
      { typeof(IFunctionFactory), new HashSet<Type> {
        typeof(FunctionFactory)
      }},
      { typeof(IOperatorFactory), new HashSet<Type> {
        typeof(OperatorFactory)
      }},
      { typeof(ISemanticSqlRulesProcessor), new HashSet<Type> {
        typeof(SemanticSqlRulesProcessor)
      }},
      { typeof(ISqlTagger), new HashSet<Type> {
        typeof(ChainingSqlTagger),
        typeof(DangerousFunctionSqlTagger),
        typeof(SuspiciousUnionSqlTagger),
        typeof(TautologyTagger)
      }},
      { typeof(IIDtdEntityInfoReflector), new HashSet<Type> {
        typeof(IDtdEntityInfoReflector)
      }},
      { typeof(IXmlContextAccessor), new HashSet<Type> {
        typeof(XmlContextAccessor)
      }},
      { typeof(IXmlTextReaderImplReflector), new HashSet<Type> {
        typeof(XmlTextReaderImplReflector)
      }},
      { typeof(IXXEProtectRule), new HashSet<Type> {
        typeof(XXEProtectRule)
      }},
      { typeof(IStructuredDataInputParser), new HashSet<Type> {
        typeof(StructuredDataInputParser)
      }},
      { typeof(IIndexAccessor), new HashSet<Type> {
        typeof(IndexAccessor)
      }},
      { typeof(IObjectAccessor), new HashSet<Type> {
        typeof(IndexAccessor),
        typeof(MethodInfoAccessor),
        typeof(RangeAccessor),
        typeof(TaskAccessor<>)
      }},
      { typeof(IIndexAccessorFactory), new HashSet<Type> {
        typeof(IndexAccessorFactory)
      }},
      { typeof(IMethodInfoAccessor), new HashSet<Type> {
        typeof(MethodInfoAccessor)
      }},
      { typeof(IObjectAccessorFactory), new HashSet<Type> {
        typeof(ObjectAccessorFactory)
      }},
      { typeof(IRangeAccessor), new HashSet<Type> {
        typeof(RangeAccessor)
      }},
      { typeof(IRangeAccessorFactory), new HashSet<Type> {
        typeof(RangeAccessorFactory)
      }},
      { typeof(IModule), new HashSet<Type> {
        typeof(SemanticSqlAnalysisRegistry),
        typeof(SensorsAssessRegistry),
        typeof(SensorsRegistry),
        typeof(SensorsTelemetryRegistry)
      }},
      { typeof(IDiscoveredRouteRepository), new HashSet<Type> {
        typeof(DiscoveredRouteRepository)
      }},
      { typeof(IRouteSignatureBuilder), new HashSet<Type> {
        typeof(RouteSignatureBuilder)
      }},
      { typeof(IPropAndFieldInfoCache), new HashSet<Type> {
        typeof(PropAndFieldInfoCache)
      }},
      { typeof(IDataMaskingManager), new HashSet<Type> {
        typeof(DataMaskingManager)
      }},
      { typeof(IProtectLogsManager), new HashSet<Type> {
        typeof(ProtectLogsManager)
      }},
      { typeof(ISecurityFileLogger), new HashSet<Type> {
        typeof(SecurityFileLogger)
      }},
      { typeof(ISyslogLogger), new HashSet<Type> {
        typeof(SyslogLogger)
      }},
      { typeof(IRequestContext), new HashSet<Type> {
        typeof(ThreadStaticRequestContext)
      }},
      { typeof(ITraceMap), new HashSet<Type> {
        typeof(TraceMap)
      }},
      { typeof(IDelegateHelper), new HashSet<Type> {
        typeof(DelegateHelper)
      }},
      { typeof(IExportsHelper), new HashSet<Type> {
        typeof(ExportsHelper)
      }},
      { typeof(IStackTraceProvider), new HashSet<Type> {
        typeof(StackTraceProvider)
      }},
      { typeof(IActionMapCreator), new HashSet<Type> {
        typeof(ActionMapCreator)
      }},
      { typeof(IAppAnalysisDecider), new HashSet<Type> {
        typeof(AppAnalysisDecider)
      }},
      { typeof(ITrayUpdater), new HashSet<Type> {
        typeof(TrayUpdater)
      }},
      { typeof(IAppFrameworkVersionTracker), new HashSet<Type> {
        typeof(AppFrameworkVersionTracker)
      }},
      { typeof(IAssemblyVersionFinder), new HashSet<Type> {
        typeof(AssemblyVersionFinder)
      }},
      { typeof(IAssessDisabledRulesGetter), new HashSet<Type> {
        typeof(AssessDisabledRulesGetter)
      }},
      { typeof(IIsOwinHostedGetter), new HashSet<Type> {
        typeof(IsOwinHostedGetter)
      }},
      { typeof(IServerPathGetter), new HashSet<Type> {
        typeof(ServerPathGetter)
      }},
      { typeof(ITelemetryDefaultTagGenerator), new HashSet<Type> {
        typeof(SensorsTelemetryDefaultTagGenerator)
      }},
      { typeof(IAgentStartupMetricsFetcher), new HashSet<Type> {
        typeof(AgentStartupMetricsFetcher)
      }},
      { typeof(IStatusReportTagGenerator), new HashSet<Type> {
        typeof(ProtectModeStatusReportTagGenerator),
        typeof(SensorsStatusReportTagGenerator)
      }},
      { typeof(ICatPrinter), new HashSet<Type> {
        typeof(CatPrinter)
      }},
      { typeof(ILoggingExtensions), new HashSet<Type> {
        typeof(LoggingExtensions)
      }}
    };
  }
}
