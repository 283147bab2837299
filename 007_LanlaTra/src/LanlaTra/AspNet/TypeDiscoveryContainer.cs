using System;
using System.Collections.Generic;
using Autofac;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Instrumentation.DiagnosticTimings;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.AspNet.Product.Assess;
using LanlaTra.AspNet.Product.Assess.Dataflow;
using LanlaTra.AspNet.Assess.FileAnalysis;
using LanlaTra.AspNet.Assess.FileAnalysis.Aspx;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ServerConfigRules;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF;
using LanlaTra.AspNet.Product.Protect;
using LanlaTra.AspNet.Registries;
using LanlaTra.AspNet.Telemetry.Getters;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Diagnostics;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Telemetry;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Framework;
using Autofac.Core;
using DalteNo;
using DalteNo.Processing;
using DalteNo.Telemetry;
using LanlaTra.AspNet.Instrumentation;
using LanlaTra.AspNet.Instrumentation.Actions;
using LanlaTra.AspNet.Product.Assess.Dataflow.Trigger;
using LanlaTra.AspNet.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect;
using LanlaTra.AspNet.Product.Assess.ResponseAnalysis;
using LanlaTra.AspNet.Telemetry;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.AspNet.Tray;
using LanlaTra.AspNet.RouteCoverage;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Asmx;
using LanlaTra.AspNet.Product.Assess.Dataflow.Custom;
using LanlaTra.AspNet.Platform.MVC;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules;
using LanlaTraNetFramework.Sensors;

namespace LanlaTra.AspNet
{
    /// <summary>
    ///     Stores type mappings when not using dependency injection
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>
        ///     Gets the service implementations.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } = new Dictionary<Type, Type>
        {
            {
                typeof(IAspNetPlatformResolver),
                typeof(AspNetPlatformResolver)
            },
            {
                typeof(IHttpRuntime),
                typeof(HttpRuntime)
            },
            {
                typeof(IAspNetPipelineHooks),
                typeof(AspNetPipelineHooks)
            },
            {
                typeof(IAspNetEventPublisher),
                typeof(AspNetEventPublisher)
            },
            {
                typeof(IPipelineListenerCollection),
                typeof(PipelineListenerCollection)
            },
            {
                typeof(IPipelineHttpModule),
                typeof(PipelineHttpModule)
            },
            {
                typeof(IResponseCaptureDecider),
                typeof(ResponseCaptureDecider)
            },
            {
                typeof(IResponseCaptureFilter),
                typeof(ResponseCaptureFilter)
            },
            {
                typeof(IResponseCaptureManager),
                typeof(ResponseCaptureManager)
            },
            {
                typeof(IResponseDefinitionFactory),
                typeof(ResponseDefinitionFactory)
            },
            {
                typeof(IRequestAnalysisDecider),
                typeof(RequestAnalysisDecider)
            },
            {
                typeof(IRequestDataManager),
                typeof(RequestDataManager)
            },
            {
                typeof(IThreadContextMap),
                typeof(ThreadContextMap)
            },
            {
                typeof(IThreadingManager),
                typeof(ThreadingManager)
            },
            {
                typeof(IRequestDataFactory),
                typeof(RequestDataFactory)
            },
            {
                typeof(IAspxAnalysisEngine),
                typeof(AspxAnalysisEngine)
            },
            {
                typeof(IAspxFile),
                typeof(AspxFile)
            },
            {
                typeof(IAspxFileProvider),
                typeof(AspxFileProvider)
            },
            {
                typeof(IAspxVulnerabilityBuilder),
                typeof(AspxVulnerabilityBuilder)
            },
            {
                typeof(IConfigVulnerabilityBuilder),
                typeof(ConfigVulnerabilityBuilder)
            },
            {
                typeof(IChildDirectoryListProvider),
                typeof(ChildDirectoryListProvider)
            },
            {
                typeof(IConfigSection),
                typeof(ConfigSection)
            },
            {
                typeof(IConfigSectionBuilder),
                typeof(ConfigSectionBuilder)
            },
            {
                typeof(IWebConfigFile),
                typeof(WebConfigFile)
            },
            {
                typeof(IWebConfigFileProvider),
                typeof(WebConfigFileProvider)
            },
            {
                typeof(IFileAnalysisEngine),
                typeof(FileAnalysisEngine)
            },
            {
                typeof(IServerConfigAnalysisEngine),
                typeof(ServerConfigAnalysisEngine)
            },
            {
                typeof(IApplicationHostConfig),
                typeof(ApplicationHostConfig)
            },
            {
                typeof(IApplicationHostConfigBuilder),
                typeof(ApplicationHostConfigBuilder)
            },
            {
                typeof(IServerFileAnalysisEngine),
                typeof(ServerFileAnalysisEngine)
            },
            {
                typeof(ICrossDomainPolicyAnalyzer),
                typeof(CrossDomainPolicyAnalyzer)
            },
            {
                typeof(ISnippetSanitizer),
                typeof(SnippetSanitizer)
            },
            {
                typeof(ITextFileLineParser),
                typeof(TextFileLineParser)
            },
            {
                typeof(IWebConfigAnalysisEngine),
                typeof(WebConfigAnalysisEngine)
            },
            {
                typeof(IAspNetDirectiveReader),
                typeof(AspNetDirectiveReader)
            },
            {
                typeof(IAshxDirectiveParser),
                typeof(AshxDirectiveParser)
            },
            {
                typeof(IAsmxDirectiveParser),
                typeof(AsmxDirectiveParser)
            },
            {
                typeof(IAspNetDirective),
                typeof(AspNetDirective)
            },
            {
                typeof(IAspxDirectiveParser),
                typeof(AspxDirectiveParser)
            },
            {
                typeof(IAshxRouteDiscoverer),
                typeof(AshxRouteDiscoverer)
            },
            {
                typeof(IAsmxFileRouteDiscoverer),
                typeof(AsmxFileRouteDiscoverer)
            },
            {
                typeof(IAsmxRouteDiscoverer),
                typeof(AsmxRouteDiscoverer)
            },
            {
                typeof(IAspxRouteDiscoverer),
                typeof(AspxRouteDiscoverer)
            },
            {
                typeof(ICustomRouteDiscoverer),
                typeof(CustomRouteDiscoverer)
            },
            {
                typeof(IFileBasedRouteDiscoverer),
                typeof(FileBasedRouteDiscoverer)
            },
            {
                typeof(IPrecompiledPageRouteDiscoverer),
                typeof(PrecompiledPageRouteDiscoverer)
            },
            {
                typeof(IRouteUrlBuilder),
                typeof(RouteUrlBuilder)
            },
            {
                typeof(IKeyValueParser),
                typeof(KeyValueParser)
            },
            {
                typeof(IWebFormsFilesRouteParser),
                typeof(WebFormsFilesRouteParser)
            },
            {
                typeof(IMvcUrlPredictor),
                typeof(MvcUrlPredictor)
            },
            {
                typeof(IWcfDataCollector),
                typeof(WcfDataCollector)
            },
            {
                typeof(IAspNetPipelineModeGetter),
                typeof(AspNetPipelineModeGetter)
            },
            {
                typeof(IHostingEnvironmentWrap),
                typeof(HostingEnvironmentWrap)
            },
            {
                typeof(IOwinSystemWebDetector),
                typeof(OwinSystemWebDetector)
            },
            {
                typeof(IRouteTableWrapper),
                typeof(RouteTableWrapper)
            }
        };

        /// <summary>
        ///     Dictionary of <see cref="Type" />s and <see cref="Type" /> arrays that allow for when one <see cref="Type" />
        ///     type needs implementing types.
        /// </summary>
        /// <remarks>
        ///     This dictionary is used when one <see cref="Type" /> may need many implementations of this service.
        /// </remarks>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } = new Dictionary<Type, IReadOnlyCollection<Type>>
        {
            {
                typeof(ISensorPlugin),
                new HashSet<Type> { typeof(AspnetSensorPlugin), typeof(ThreadingPlugin) }
            },
            {
                typeof(IThreadDataContainer),
                new HashSet<Type> { typeof(AspNetThreadDataContainer), typeof(ThreadStaticThreadDataContainer) }
            },
            {
                typeof(IHostingMode),
                new HashSet<Type> { typeof(AspNetHostingMode) }
            },
            {
                typeof(IAspNetPlatformResolver),
                new HashSet<Type> { typeof(AspNetPlatformResolver) }
            },
            {
                typeof(IBaseTelrarioHost),
                new HashSet<Type> { typeof(JalsaTixHost) }
            },
            {
                typeof(IHttpRuntime),
                new HashSet<Type> { typeof(HttpRuntime) }
            },
            {
                typeof(IAspNetPipelineHooks),
                new HashSet<Type> { typeof(AspNetPipelineHooks) }
            },
            {
                typeof(IAspNetEventPublisher),
                new HashSet<Type> { typeof(AspNetEventPublisher) }
            },
            {
                typeof(IAspNetPipelineListener),
                new HashSet<Type> { typeof(AspNetEventPublisher), typeof(InventoryPipelineListener), typeof(WrappedAssessPipelineListener), typeof(WrappedInventoryPipelineListener), typeof(WrappedProtectPipelineListener), typeof(AssessPipelineListener) , typeof(ProtectPipelineListener)}
            },
            {
                typeof(IPipelineListenerCollection),
                new HashSet<Type> { typeof(PipelineListenerCollection) }
            },
            {
                typeof(IPipelineHttpModule),
                new HashSet<Type> { typeof(PipelineHttpModule), typeof(WrappedPipelineHttpModule) }
            },
            {
                typeof(IResponseCaptureDecider),
                new HashSet<Type> { typeof(ResponseCaptureDecider) }
            },
            {
                typeof(IResponseCaptureFilter),
                new HashSet<Type> { typeof(ResponseCaptureFilter) }
            },
            {
                typeof(IResponseCaptureManager),
                new HashSet<Type> { typeof(ResponseCaptureManager), typeof(WrappedResponseCaptureManager) }
            },
            {
                typeof(IResponseDefinitionFactory),
                new HashSet<Type> { typeof(ResponseDefinitionFactory) }
            },
            {
                typeof(IRequestAnalysisDecider),
                new HashSet<Type> { typeof(RequestAnalysisDecider) }
            },
            {
                typeof(IRequestDataManager),
                new HashSet<Type> { typeof(RequestDataManager), typeof(WrappedRequestDataManager) }
            },
            {
                typeof(IThreadContextMap),
                new HashSet<Type> { typeof(ThreadContextMap) }
            },
            {
                typeof(IThreadingManager),
                new HashSet<Type> { typeof(ThreadingManager), typeof(WrappedThreadingManager) }
            },
            {
                typeof(IDataflowAction),
                new HashSet<Type>()
                {
                    typeof(AddFormParameterCallback),
                    typeof(CaptureCpmHeadersCallback),
                    typeof(CapturePostBodyCallback),
                    typeof(AspNetAddHeaderCallbackAction),
                    typeof(AspNetAppendHeaderCallbackAction),
                    typeof(AspNetSetHeaderCallbackAction),
                    typeof(AspNetSetLocationCallbackAction),
                    typeof(AsmxRestHandlerBindingCallbackAction),
                    typeof(AsmxServiceHandlerBindingCallbackAction),
                    typeof(MvcControllerActionBindingCallbackAction),
                    typeof(DiscoverWcfRoutesInAspnetServiceHost),
                    typeof(ObserveAsyncWcfRouteCallback),
                    typeof(ObserveWcfRouteCallback)
                }
            },
            {
                typeof(IDataflowActionCreator),
                new HashSet<Type> { typeof(AspNetDataflowActionCreator), typeof(Clr4DataflowActionCreator) }
            },
            {
                typeof(IRequestDataFactory),
                new HashSet<Type> { typeof(RequestDataFactory) }
            },
            {
                typeof(IUntrustedDeserializationValidator),
                new HashSet<Type> { typeof(LosFormatterValidator), typeof(ObjectStateFormatterValidator) }
            },
            {
                typeof(ITriggerEvaluator),
                new HashSet<Type> { typeof(LocationHeaderTriggerEvaluator) }
            },
            {
                typeof(IAspxAnalysisEngine),
                new HashSet<Type> { typeof(AspxAnalysisEngine) }
            },
            {
                typeof(IAspxFile),
                new HashSet<Type> { typeof(AspxFile) }
            },
            {
                typeof(IAspxFileProvider),
                new HashSet<Type> { typeof(AspxFileProvider) }
            },
            {
                typeof(IAspxVulnerabilityBuilder),
                new HashSet<Type> { typeof(AspxVulnerabilityBuilder) }
            },
            {
                typeof(IConfigVulnerabilityBuilder),
                new HashSet<Type> { typeof(ConfigEvidenceVulnerabilityBuilder), typeof(ConfigVulnerabilityBuilder) }
            },
            {
                typeof(IChildDirectoryListProvider),
                new HashSet<Type> { typeof(ChildDirectoryListProvider) }
            },
            {
                typeof(IConfigSection),
                new HashSet<Type> { typeof(ConfigSection) }
            },
            {
                typeof(IConfigSectionBuilder),
                new HashSet<Type> { typeof(ConfigSectionBuilder) }
            },
            {
                typeof(IWebConfigFile),
                new HashSet<Type> { typeof(WebConfigFile) }
            },
            {
                typeof(IWebConfigFileProvider),
                new HashSet<Type> { typeof(WebConfigFileProvider) }
            },
            {
                typeof(IFileAnalysisEngine),
                new HashSet<Type> { typeof(FileAnalysisEngine) }
            },
            {
                typeof(IBackgroundJob),
                new HashSet<Type> { typeof(FileAnalysisJob) }
            },
            {
                typeof(ISensorClient),
                new HashSet<Type> { typeof(InstalledAgentSensorClient) }
            },
            {
                typeof(IAspxFileRule),
                new HashSet<Type>
                {
                    typeof(AspxDebugPageDirectiveRule),
                    typeof(AspxEventValidationPageDirectiveRule),
                    typeof(AspxRequestValidationModeControlsRule),
                    typeof(AspxRequestValidationPageDirectiveRule),
                    typeof(AspxTraceEnabledRule),
                    typeof(AspxViewStateEncryptionRule),
                    typeof(AspxViewStateMacRule)
                }
            },
            {
                typeof(IConfigFileRule),
                new HashSet<Type>
                {
                    typeof(AuthorizationMisorderedRule),
                    typeof(AuthorizationMissingDenyRule),
                    typeof(CacheControlHeaderRule),
                    typeof(CustomErrorsRule),
                    typeof(DebugCompileRule),
                    typeof(EventValidationRule),
                    typeof(FormsAuthProtectionRule),
                    typeof(FormsAuthRedirectRule),
                    typeof(FormsAuthSslRule),
                    typeof(HeaderCheckingDisabledRule),
                    typeof(HttpOnlyDisabledRule),
                    typeof(MaxRequestLengthRule),
                    typeof(PlaintextConnectionStringRule),
                    typeof(RequestValidationRule),
                    typeof(RoleMgrCookieProtectionRule),
                    typeof(RoleMgrCookieSSLRule),
                    typeof(SessionRegenRule),
                    typeof(SessionRewriteRule),
                    typeof(SessionTimeoutRule),
                    typeof(TraceEnabledRule),
                    typeof(VerbTamperingRule),
                    typeof(VersionHeaderRule),
                    typeof(ViewstateEncryptionRule),
                    typeof(ViewstateValidationRule),
                    typeof(WCFExceptionRule),
                    typeof(WCFMetaDataEnabledRule),
                    typeof(WCFReplayDetectRule),
                    typeof(WeakMembershipConfigRule)
                }
            },
            {
                typeof(IServerConfigRule),
                new HashSet<Type>
                {
                    typeof(XPoweredByHeaderRule)
                }
            },
            {
                typeof(IServerConfigAnalysisEngine),
                new HashSet<Type> { typeof(ServerConfigAnalysisEngine) }
            },
            {
                typeof(IApplicationHostConfig),
                new HashSet<Type> { typeof(ApplicationHostConfig) }
            },
            {
                typeof(IApplicationHostConfigBuilder),
                new HashSet<Type> { typeof(ApplicationHostConfigBuilder) }
            },
            {
                typeof(IServerFileAnalysisEngine),
                new HashSet<Type> { typeof(ServerFileAnalysisEngine) }
            },
            {
                typeof(ICrossDomainPolicyAnalyzer),
                new HashSet<Type> { typeof(CrossDomainPolicyAnalyzer) }
            },
            {
                typeof(IServerFileRule),
                new HashSet<Type> { typeof(OverlyPermissiveCrossDomainPolicyRule) }
            },
            {
                typeof(ISnippetSanitizer),
                new HashSet<Type> { typeof(SnippetSanitizer) }
            },
            {
                typeof(ITextFileLineParser),
                new HashSet<Type> { typeof(TextFileLineParser), typeof(XmlFileLineParser) }
            },
            {
                typeof(IWebConfigAnalysisEngine),
                new HashSet<Type> { typeof(WebConfigAnalysisEngine) }
            },
            {
                typeof(IServerHeadersProvider),
                new HashSet<Type> { typeof(AspNetServerHeadersProvider) }
            },
            {
                typeof(IAspNetDirectiveReader),
                new HashSet<Type> { typeof(AspNetDirectiveReader) }
            },
            {
                typeof(IAshxDirectiveParser),
                new HashSet<Type> { typeof(AshxDirectiveParser) }
            },
            {
                typeof(IAsmxDirectiveParser),
                new HashSet<Type> { typeof(AsmxDirectiveParser) }
            },
            {
                typeof(IAspNetDirective),
                new HashSet<Type> { typeof(AspNetDirective) }
            },
            {
                typeof(IAspxDirectiveParser),
                new HashSet<Type> { typeof(AspxDirectiveParser) }
            },
            {
                typeof(IAshxRouteDiscoverer),
                new HashSet<Type> { typeof(AshxRouteDiscoverer) }
            },
            {
                typeof(IAsmxFileRouteDiscoverer),
                new HashSet<Type> { typeof(AsmxFileRouteDiscoverer) }
            },
            {
                typeof(IAsmxRouteDiscoverer),
                new HashSet<Type> { typeof(AsmxRouteDiscoverer) }
            },
            {
                typeof(IAspxRouteDiscoverer),
                new HashSet<Type> { typeof(AspxRouteDiscoverer) }
            },
            {
                typeof(ICustomRouteDiscoverer),
                new HashSet<Type> { typeof(CustomRouteDiscoverer) }
            },
            {
                typeof(IFileBasedRouteDiscoverer),
                new HashSet<Type> { typeof(FileBasedRouteDiscoverer) }
            },
            {
                typeof(IPrecompiledPageRouteDiscoverer),
                new HashSet<Type> { typeof(PrecompiledPageRouteDiscoverer) }
            },
            {
                typeof(IRouteUrlBuilder),
                new HashSet<Type> { typeof(RouteUrlBuilder) }
            },
            {
                typeof(IKeyValueParser),
                new HashSet<Type> { typeof(KeyValueParser) }
            },
            {
                typeof(IDiscoverRoutesTask),
                new HashSet<Type> { typeof(WebFormsDiscoverRoutesTask), typeof(MvcDiscoverRoutesTask) }
            },
            {
                typeof(IWebFormsFilesRouteParser),
                new HashSet<Type> { typeof(WebFormsFilesRouteParser) }
            },
            {
                typeof(IDiscoveredRouteParser),
                new HashSet<Type> { typeof(MvcDiscoveredRouteParser) }
            },
            {
                typeof(IMvcUrlPredictor),
                new HashSet<Type> { typeof(MvcUrlPredictor) }
            },
            {
                typeof(IMvcControllerSelector),
                new HashSet<Type> { typeof(SelectMvcControllersFromAssembly) }
            },
            {
                typeof(IMvcRoutePatternParser),
                new HashSet<Type> { typeof(SystemWebMvcRoutePatternParser) }
            },
            {
                typeof(IWcfDataCollector),
                new HashSet<Type> { typeof(WcfDataCollector) }
            },
            {
                typeof(IProtectHookBuilder),
                new HashSet<Type> { typeof(AspNetProtectHookBuilder) }
            },
            {
                typeof(IProtectAfterEventHandler),
                new HashSet<Type> { typeof(HttpRequestFilesEventHandler) }
            },
            {
                typeof(IPipelineHttpModuleTask),
                new HashSet<Type> { typeof(PipelineHttpModulePageTask) }
            },
            {
                typeof(IContextExclusion),
                new HashSet<Type> { typeof(UntrustedDeserializationProtectedViewExclusion) }
            },
            {
                typeof(IModule),
                new HashSet<Type> { typeof(FileAnalysisRegistry), typeof(MessageClientRegistry), typeof(SensorsAspNetRegistry) }
            },
            {
                typeof(IAspNetPipelineModeGetter),
                new HashSet<Type> { typeof(AspNetPipelineModeGetter) }
            },
            {
                typeof(ITelemetryDefaultTagGenerator),
                new HashSet<Type> { typeof(SensorsAspNetTelemetryDefaultTagGenerator) }
            },
            {
                typeof(IRequestContext),
                new HashSet<Type> { typeof(ThreadStaticRequestContext) }
            },
            {
                typeof(IHttpUtility),
                new HashSet<Type> { typeof(AspNetHttpUtility) }
            },
            {
                typeof(IHostingEnvironmentWrap),
                new HashSet<Type> { typeof(HostingEnvironmentWrap) }
            },
            {
                typeof(IOwinSystemWebDetector),
                new HashSet<Type> { typeof(OwinSystemWebDetector) }
            },
            {
                typeof(IRouteTableWrapper),
                new HashSet<Type> { typeof(RouteTableWrapper) }
            }
        };
    }
}
