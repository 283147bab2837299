using System;
using System.Collections.Generic;
using Autofac.Core;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Translators;
using DalteNo.Configurations.Internals.ValueConverters;
using DalteNo.Configurations.Internals.ValueConverters.Enums;
using DalteNo.Configurations.Internals.ValueOverriders;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Utilities;
using DalteNo.Configurations.Validation;
using DalteNo.Jobs;
using DalteNo.Logs;
using DalteNo.Logs.Internal.Rules;
using DalteNo.Processing;
using DalteNo.Registries;
using DalteNo.Serialization;
using DalteNo.SensorsMessages;
using DalteNo.Telemetry;
using DalteNo.Telemetry.Clients;
using DalteNo.Telemetry.Data.Counters;
using DalteNo.Telemetry.Data.Counters.Implementations;
using DalteNo.Telemetry.Data.Getters;
using DalteNo.Telemetry.Services.Exceptions;
using DalteNo.Telemetry.Services.Metrics;
using DalteNo.Telemetry.StatusReports;
using DalteNo.Telemetry.StatusReports.TagGenerators;
using DalteNo.Utilities;
using DalteNo.Utilities.Caching;
using DalteNo.Wrappers;
using Newtonsoft.Json.Serialization;
using DalteNo.Autofac;
using DalteNo.Telemetry.Getters;
using DalteNo.Telemetry.Metrics;
using DalteNo.Telemetry.Metrics.Counters;
using DalteNo.Telemetry.Metrics.Counters.Implementations;
using DetailedFindingsRuleConvention = DalteNo.Logs.Rules.DetailedFindingsRuleConvention;
using IValueProvider = DalteNo.Configurations.Internals.ValueProviders.IValueProvider;

namespace DalteNo
{
    /// <summary>
    /// Contains mappings of interface-to-type and interface-to-implementation-types
    /// for use in determining default implementations for interfaces and for registering
    /// types in the Autofac dependency injection container.
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>
        /// The default interface-to-implementation mappings for this assembly.
        /// This does the same thing that Autofac setup scanning
        /// (<see href="https://autofaccn.readthedocs.io/en/latest/register/scanning.html"></see>)
        /// would do, except that it is done explicitly rather than relying on reflection.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            new Dictionary<Type, Type>
            {
                [typeof(IConfiguration)]                         = typeof(Configuration),
                [typeof(IValueConvertersContainer)]              = typeof(ValueConvertersContainer),
                [typeof(IFrameworkQuirksVersionHelper)]          = typeof(FrameworkQuirksVersionHelper),
                [typeof(ITranslationBuilder)]                    = typeof(TranslationBuilder),
                [typeof(IChangedKeyMap)]                         = typeof(ChangedKeyMap),
                [typeof(IValueOverridersContainer)]              = typeof(ValueOverridersContainer),
                [typeof(IValueProvidersContainer)]               = typeof(ValueProvidersContainer),
                [typeof(IFileConfigValueSource)]                 = typeof(FileConfigValueSource),
                [typeof(IOverrideFileValueSource)]               = typeof(OverrideFileValueSource),
                [typeof(IServerFeaturesValueSource)]             = typeof(ServerFeaturesValueSource),
                [typeof(ITeamServerValueSource)]                 = typeof(TeamServerValueSource),
                [typeof(IYamlParser)]                            = typeof(YamlParser),
                [typeof(IDebounceFactory)]                       = typeof(DebounceFactory),
                [typeof(IDebounceAction)]                        = typeof(DebounceAction),
                [typeof(IDisableAgentPublisher)]                 = typeof(DisableAgentPublisher),
                [typeof(ILoggingConfigurationBridge)]            = typeof(LoggingConfigurationBridge),
                [typeof(ILoggingUtil)]                           = typeof(LoggingUtil),
                [typeof(IProcessingServerManager)]               = typeof(ProcessingServerManager),
                [typeof(IProcessingServerWorker)]                = typeof(ProcessingServerWorker),
                [typeof(ITelemetryClientFactory)]                = typeof(TelemetryClientFactory),
                [typeof(IAgentStartupMetricTracker)]             = typeof(AgentStartupMetricTracker),
                [typeof(ICommunicationMetricTracker)]            = typeof(CommunicationMetricTracker),
                [typeof(IRequestMetricContext)]                  = typeof(RequestMetricContext),
                [typeof(IMetricCounterCollection)]               = typeof(MetricCounterCollection),
                [typeof(IUniqueIdGetterFactory)]                 = typeof(UniqueIdGetterFactory),
                [typeof(IExceptionsCollector)]                   = typeof(ExceptionsCollector),
                [typeof(IExceptionsFromNLogBuffer)]              = typeof(ExceptionsFromNLogBuffer),
                [typeof(IMetricsCollector)]                      = typeof(MetricsCollector),
                [typeof(IStatusReportDynamicTags)]               = typeof(StatusReportDynamicTags),
                [typeof(ITelemetryDefaultTagContainer)]          = typeof(TelemetryDefaultTagContainer),
                [typeof(ITelemetryOptOut)]                       = typeof(TelemetryOptOut),
                [typeof(ITelemetryService)]                      = typeof(TelemetryService),
                [typeof(IAgentLangUtil)]                         = typeof(AgentLangUtil),
                [typeof(IAsyncAutoResetEvent)]                   = typeof(AsyncAutoResetEvent),
                [typeof(ITelrarioDirectoryProvider)]             = typeof(TelrarioDirectoryProvider),
                [typeof(INameFilteringUtil)]                     = typeof(NameFilteringUtil),
                [typeof(IPeriodicTimerEventScheduler)]           = typeof(PeriodicTimerEventScheduler),
                [typeof(IRuntimeUtil)]                           = typeof(RuntimeUtil),
                [typeof(IClockWrap)]                             = typeof(ClockWrap),
                [typeof(IConsoleWrap)]                           = typeof(ConsoleWrap),
                [typeof(IDirectoryInfoWrap)]                     = typeof(DirectoryInfoWrap),
                [typeof(IDirectoryWrap)]                         = typeof(DirectoryWrap),
                [typeof(IDnsWrap)]                               = typeof(DnsWrap),
                [typeof(IEnvironmentWrap)]                       = typeof(EnvironmentWrap),
                [typeof(IFileRepository)]                        = typeof(FileRepository),
                [typeof(IFileWatcherWrap)]                       = typeof(FileWatcherWrap),
                [typeof(IFileWrap)]                              = typeof(FileWrap),
                [typeof(DalteNo.Wrappers.IFile)]                 = typeof(FileWrap),
                [typeof(DalteNo.Wrappers.IEnvironment)]          = typeof(EnvironmentWrap),
                [typeof(DalteNo.Wrappers.IDateTime)]             = typeof(DalteNo.Wrappers.DateTimeWrap),
                [typeof(IProcessWrap)]                           = typeof(ProcessWrap),
                [typeof(IProcessModuleWrap)]                     = typeof(ProcessModuleWrap),
                [typeof(IProcessInfo)]                           = typeof(ProcessInfo),
                [typeof(IRegistryKeyWrap)]                       = typeof(RegistryKeyWrap),
                [typeof(IRegistryWrap)]                          = typeof(RegistryWrap),
                [typeof(IStopwatchWrapFactory)]                  = typeof(StopwatchWrapFactory),
                [typeof(IStopwatchWrap)]                         = typeof(StopwatchWrap),
                [typeof(ITaskWrap)]                              = typeof(TaskWrap),
                [typeof(IThreadPoolWrap)]                        = typeof(ThreadPoolWrap),
                [typeof(IConfigValidator)]                       = typeof(ConfigValidator),
                [typeof(IMovedKeyLogger)]                        = typeof(MovedKeyLogger),
                [typeof(IConfigKeySource)]                       = typeof(ConfigKeySource),
                [typeof(ICsvValidator)]                          = typeof(CsvValidator),
                [typeof(IMetadataValidator)]                     = typeof(MetadataValidator),
                [typeof(ITelrarioUrlValidator)]                  = typeof(TelrarioUrlValidator),
                [typeof(IFileConfigValueSourceFactory)]          = typeof(FileConfigValueSourceFactory),
                [typeof(IEnvironmentConfigPathResolver)]         = typeof(EnvironmentConfigPathResolver),
                [typeof(IFileWatcherFactory)]                    = typeof(FileWatcherFactory),
                [typeof(ITelemetryHelper)]                       = typeof(TelemetryHelper),
                [typeof(IProfilerVersionProvider)]               = typeof(ProfilerVersionProvider),
            };

        /// <summary>
        /// Maps each interface onto all implementations of that interface in this assembly.
        /// <para>
        /// Besides holding sets of implementations rather than single ones, this contains the
        /// mappings of <see cref="DefaultServiceImplementations"/> as well as further mappings
        /// which are not included there.
        /// </para>
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            new Dictionary<Type, IReadOnlyCollection<Type>>
            {
                [typeof(IRegistrationSource)] = new HashSet<Type>
                {
                    typeof(ResolveDefaultImplementationsSource),
                },
                [typeof(IConfiguration)] = new HashSet<Type>
                {
                    typeof(Configuration),
                },
                [typeof(IModule)] = new HashSet<Type>
                {
                    typeof(ConfigurationRegistry),
                    typeof(CommonRegistry),
                    typeof(TelemetryRegistry),
                },
                [typeof(IValueConvertersContainer)] = new HashSet<Type>
                {
                    typeof(ValueConvertersContainer),
                },
                [typeof(IFrameworkQuirksVersionHelper)] = new HashSet<Type>
                {
                    typeof(FrameworkQuirksVersionHelper),
                },
                [typeof(ITranslationBuilder)] = new HashSet<Type>
                {
                    typeof(TranslationBuilder),
                },
                [typeof(ITranslator)] = new HashSet<Type>
                {
                    typeof(ApplicationSpecificConfigTranslator),
                    typeof(ChangedKeyTranslator),
                    typeof(CommonConfigTranslator),
                    typeof(EnvironmentalTranslator),
                    typeof(SystemConfigurationConfigTranslator),
                },
                [typeof(IChangedKeyMap)] = new HashSet<Type>
                {
                    typeof(ChangedKeyMap),
                },
                [typeof(IValueConverter)] = new HashSet<Type>
                {
                    typeof(ArrayValueConverter),
                    typeof(BoolValueConverter),
                    typeof(AssessEventDetailValueConverter),
                    typeof(AutoUpdateBehaviorValueConverter),
                    typeof(CertificateLocationValueConverter),
                    typeof(LoggingLevelValueConverter),
                    typeof(ExceptionLoggingModeValueConverter),
                    typeof(FindTypeValueConverter),
                    typeof(LogLevelValueConverter),
                    typeof(ProtectionModeValueConverter),
                    typeof(SecurityProtocolTypeValueConverter),
                    typeof(ServerEnvironmentValueConverter),
                    typeof(StackTraceConfigurationValueConverter),
                    typeof(StoreLocationValueConverter),
                    typeof(StoreNameValueConverter),
                    typeof(SyslogConnectionTypeValueConverter),
                    typeof(SyslogSeverityValueConverter),
                    typeof(IntValueConverter),
                    typeof(StringValueConverter),
                },
                [typeof(IValueOverridersContainer)] = new HashSet<Type>
                {
                    typeof(ValueOverridersContainer),
                },
                [typeof(IValueOverrider)] = new HashSet<Type>
                {
                    typeof(StandardValueOverrider),
                },
                [typeof(IValueProvidersContainer)] = new HashSet<Type>
                {
                    typeof(ValueProvidersContainer),
                },
                [typeof(IValueProvider)] = new HashSet<Type>
                {
                    typeof(DefaultValueProvider),
                    typeof(EnvironmentValueProvider),
                    typeof(FileConfigValueProvider),
                    typeof(InternalValueProvider),
                    typeof(OverrideFileValueProvider),
                    typeof(ServerFeaturesValueProvider),
                    typeof(TeamServerValueProvider),
                },
                [typeof(IValueSource)] = new HashSet<Type>
                {
                    typeof(DefaultValueSource),
                    typeof(FileConfigValueSource),
                    typeof(InternalConfigValueSource),
                    typeof(OverrideFileValueSource),
                    typeof(ServerFeaturesValueSource),
                    typeof(TeamServerValueSource),
                },
                [typeof(IFileConfigValueSource)] = new HashSet<Type>
                {
                    typeof(FileConfigValueSource),
                },
                [typeof(IOverrideFileValueSource)] = new HashSet<Type>
                {
                    typeof(OverrideFileValueSource),
                },
                [typeof(IServerFeaturesValueSource)] = new HashSet<Type>
                {
                    typeof(ServerFeaturesValueSource),
                },
                [typeof(ITeamServerValueSource)] = new HashSet<Type>
                {
                    typeof(TeamServerValueSource),
                },
                [typeof(IRetryStrategy)] = new HashSet<Type>
                {
                    typeof(ExponentialBackoffRetryStrategy),
                    typeof(LinearRetryStrategy),
                },
                [typeof(IYamlParser)] = new HashSet<Type>
                {
                    typeof(YamlParser),
                },
                [typeof(IDebounceFactory)] = new HashSet<Type>
                {
                    typeof(DebounceFactory),
                },
                [typeof(IDebounceAction)] = new HashSet<Type>
                {
                    typeof(DebounceAction),
                },
                [typeof(IDisableAgentPublisher)] = new HashSet<Type>
                {
                    typeof(DisableAgentPublisher),
                },
                [typeof(IBackgroundJob)] = new HashSet<Type>
                {
                    typeof(UptimeJob),
                    typeof(CounterRefreshJob),
                    typeof(ReportCountersJob),
                    typeof(StatusReportJob),
                    typeof(TelemetryDisclaimerJob),
                },
                [typeof(ILoggerRuleConvention)] = new HashSet<Type>
                {
                    typeof(CommunicationRuleConvention),
                    typeof(DetailedFindingsRuleConvention),
                    typeof(ExceptionTelemetryRuleConvention),
                    typeof(GlobalLoggerRuleConvention),
                    typeof(InsightsRuleConvention),
                    typeof(LogSuppressionRuleConvention),
                },
                [typeof(ILoggingConfigurationBridge)] = new HashSet<Type>
                {
                    typeof(LoggingConfigurationBridge),
                },
                [typeof(ILoggingUtil)] = new HashSet<Type>
                {
                    typeof(LoggingUtil),
                },
                [typeof(IProcessingServer)] = new HashSet<Type>
                {
                    typeof(BackgroundJobProcessingServer),
                    typeof(ExceptionsFromNLogProcessingServer),
                    typeof(ExceptionsProcessingServer),
                    typeof(MetricsProcessingServer),
                },
                [typeof(IProcessingServerManager)] = new HashSet<Type>
                {
                    typeof(ProcessingServerManager),
                },
                [typeof(IProcessingServerWorker)] = new HashSet<Type>
                {
                    typeof(ProcessingServerWorker),
                },
                [typeof(ISensorMessage)] = new HashSet<Type>
                {
                    typeof(TrayAppUpdate),
                },
                [typeof(IContractResolver)] = new HashSet<Type>
                {
                    typeof(TelrarioJsonContractResolver),
                },
                [typeof(ITelemetryClientFactory)] = new HashSet<Type>
                {
                    typeof(TelemetryClientFactory),
                },
                [typeof(IMetricCounter)] = new HashSet<Type>
                {
                    // Single Agent Startup counters.
                    typeof(ProfilerInitializationCounter),
                    typeof(SensorInitializationCounter),
                    typeof(FirstRequestCounter),

                    // Communication counters
                    typeof(CommunicationRequestCounter),
                    typeof(CommunicationRequestTotalTimeCounter),
                    typeof(CommunicationServerErrorCounter),
                    typeof(CommunicationResponseTimeLessThan100MsCounter),
                    typeof(CommunicationResponseTimeLessThan1_000MsCounter),
                    typeof(CommunicationResponseTimeLessThan10_000MsCounter),
                    typeof(CommunicationResponseTimeGreaterThan10_000MsCounter),
                    typeof(CommunicationExceptionCounter),

                    // Exception Report counters.
                    typeof(ExceptionReportCounters.Sent),
                    typeof(ExceptionReportCounters.Dropped),
                    typeof(ExceptionReportCounters.DuplicateException),

                    // Process counters.
                    typeof(ProcessMemoryPagedCounter),
                    typeof(ProcessMemoryPhysicalCounter),
                    typeof(ProcessProcessorCounter),
                    typeof(ProcessUptimeCounter),

                    // Sql Injection Semantic Cache
                    typeof(SemanticSqlInjectionCache.Hits),
                    typeof(SemanticSqlInjectionCache.Misses),
                },
                [typeof(IAgentStartupMetricTracker)] = new HashSet<Type>
                {
                    typeof(AgentStartupMetricTracker),
                },
                [typeof(IValueMetricCounter<int>)] = new HashSet<Type>
                {
                    typeof(CommunicationRequestCounter),
                    typeof(CommunicationServerErrorCounter),
                    typeof(CommunicationResponseTimeLessThan100MsCounter),
                    typeof(CommunicationResponseTimeLessThan1_000MsCounter),
                    typeof(CommunicationResponseTimeLessThan10_000MsCounter),
                    typeof(CommunicationResponseTimeGreaterThan10_000MsCounter),
                    typeof(CommunicationExceptionCounter),
                    typeof(ExceptionReportCounters.Sent),
                    typeof(ExceptionReportCounters.Dropped),
                    typeof(ExceptionReportCounters.DuplicateException),
                    typeof(SemanticSqlInjectionCache.Hits),
                    typeof(SemanticSqlInjectionCache.Misses),
                },
                [typeof(IValueMetricCounter<long>)] = new HashSet<Type>
                {
                    typeof(CommunicationRequestTotalTimeCounter),
                },
                [typeof(ICommunicationMetricTracker)] = new HashSet<Type>
                {
                    typeof(CommunicationMetricTracker),
                },
                [typeof(IRequestMetricContext)] = new HashSet<Type>
                {
                    typeof(RequestMetricContext),
                },
                [typeof(IMetricCounterCollection)] = new HashSet<Type>
                {
                    typeof(MetricCounterCollection),
                },
                [typeof(IUniqueIdGetter)] = new HashSet<Type>
                {
                    typeof(AzureUniqueIdGetter),
                    typeof(MacAddressGetter),
                },
                [typeof(IUniqueIdGetterFactory)] = new HashSet<Type>
                {
                    typeof(UniqueIdGetterFactory),
                },
                [typeof(IExceptionsCollector)] = new HashSet<Type>
                {
                    typeof(ExceptionsCollector),
                },
                [typeof(IExceptionsFromNLogBuffer)] = new HashSet<Type>
                {
                    typeof(ExceptionsFromNLogBuffer),
                },
                [typeof(IMetricsCollector)] = new HashSet<Type>
                {
                    typeof(MetricsCollector),
                },
                [typeof(IStatusReportDynamicTags)] = new HashSet<Type>
                {
                    typeof(StatusReportDynamicTags),
                },
                [typeof(IStatusReportTagGenerator)] = new HashSet<Type>
                {
                    typeof(DynamicTagsStatusReportTagGenerator),
                    typeof(NonDefaultsReportTagGenerator),
                },
                [typeof(ITelemetryDefaultTagContainer)] = new HashSet<Type>
                {
                    typeof(TelemetryDefaultTagContainer),
                },
                [typeof(ITelemetryOptOut)] = new HashSet<Type>
                {
                    typeof(TelemetryOptOut),
                },
                [typeof(ITelemetryService)] = new HashSet<Type>
                {
                    typeof(TelemetryService),
                },
                [typeof(IAgentLangUtil)] = new HashSet<Type>
                {
                    typeof(AgentLangUtil),
                },
                [typeof(IAsyncAutoResetEvent)] = new HashSet<Type>
                {
                    typeof(AsyncAutoResetEvent),
                },
                [typeof(ICache<,>)] = new HashSet<Type>
                {
                    typeof(LfuCache<,>),
                },
                [typeof(ITelrarioDirectoryProvider)] = new HashSet<Type>
                {
                    typeof(TelrarioDirectoryProvider),
                },
                [typeof(INameFilteringUtil)] = new HashSet<Type>
                {
                    typeof(NameFilteringUtil),
                },
                [typeof(INetFrameworkVersionProvider)] = new HashSet<Type>
                {
                    typeof(NetFrameworkInProcessVersionProvider),
                },
                [typeof(IPeriodicTimerEventScheduler)] = new HashSet<Type>
                {
                    typeof(PeriodicTimerEventScheduler),
                },
                [typeof(IRuntimeUtil)] = new HashSet<Type>
                {
                    typeof(RuntimeUtil),
                },
                [typeof(IClockWrap)] = new HashSet<Type>
                {
                    typeof(ClockWrap),
                },
                [typeof(IConsoleWrap)] = new HashSet<Type>
                {
                    typeof(ConsoleWrap),
                },
                [typeof(IDirectoryInfoWrap)] = new HashSet<Type>
                {
                    typeof(DirectoryInfoWrap),
                },
                [typeof(IDirectoryWrap)] = new HashSet<Type>
                {
                    typeof(DirectoryWrap),
                },
                [typeof(IDnsWrap)] = new HashSet<Type>
                {
                    typeof(DnsWrap),
                },
                [typeof(IEnvironmentWrap)] = new HashSet<Type>
                {
                    typeof(EnvironmentWrap),
                },
                [typeof(IFileRepository)] = new HashSet<Type>
                {
                    typeof(FileRepository),
                },
                [typeof(IFileWatcherWrap)] = new HashSet<Type>
                {
                    typeof(FileWatcherWrap),
                },
                [typeof(IFileWrap)] = new HashSet<Type>
                {
                    typeof(FileWrap),
                },
                [typeof(IProcessWrap)] = new HashSet<Type>
                {
                    typeof(ProcessWrap),
                },
                [typeof(IProcessModuleWrap)] = new HashSet<Type>
                {
                    typeof(ProcessModuleWrap),
                },
                [typeof(IProcessInfo)] = new HashSet<Type>
                {
                    typeof(ProcessInfo),
                },
                [typeof(IRegistryKeyWrap)] = new HashSet<Type>
                {
                    typeof(RegistryKeyWrap),
                },
                [typeof(IRegistryWrap)] = new HashSet<Type>
                {
                    typeof(RegistryWrap),
                },
                [typeof(IStopwatchWrapFactory)] = new HashSet<Type>
                {
                    typeof(StopwatchWrapFactory),
                },
                [typeof(IStopwatchWrap)] = new HashSet<Type>
                {
                    typeof(StopwatchWrap),
                },
                [typeof(ITaskWrap)] = new HashSet<Type>
                {
                    typeof(TaskWrap),
                },
                [typeof(IThreadPoolWrap)] = new HashSet<Type>
                {
                    typeof(ThreadPoolWrap),
                },
            };
    }
}
