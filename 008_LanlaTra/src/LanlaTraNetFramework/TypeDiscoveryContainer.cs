/*
 * Lists which concrete types stand behind each service interface in the .NET Framework build, as
 * static type tables, without creating any instances. ServiceImplementations maps each interface
 * to the set of types listed for it. DefaultServiceImplementations picks one type for a subset of
 * those interfaces. Both tables are filled by object initializers when the class is first used,
 * and callers only read them through read-only dictionary views. Each entry in the default table
 * names a type that is the sole member of the same interface's set in the first table, so changing
 * one of those pairings means changing both tables.
 */
using System;
using System.Collections.Generic;
using Autofac.Core;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Logs;
using DalteNo.Processing;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTra.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.Dataflow.Source.Post;
using LanlaTra.Product.Assess.Dataflow.TagCommands;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Protect;
using LanlaTra.Utilities.Reflection;
using LanlaTraNetFramework.Reflection;
using LanlaTraNetFramework.Configurations;
using LanlaTraNetFramework.Logs;
using LanlaTraNetFramework.Product.Assess.Dataflow;
using LanlaTraNetFramework.Product.Assess.Dataflow.Callbacks;
using LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Creators;
using LanlaTraNetFramework.Product.Assess.Dataflow.Propagation.Lookups;
using LanlaTraNetFramework.Product.Assess.Dataflow.Source;
using LanlaTraNetFramework.Product.Assess.Dataflow.TagCommands;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTraNetFramework.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTraNetFramework.Product.Assess.ResponseAnalysis;
using LanlaTraNetFramework.Product.Assess.RouteCoverage;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.Reflection;
using LanlaTraNetFramework.Product.Assess.RouteCoverage.WebApi;
using LanlaTraNetFramework.Product.Protect;
using LanlaTraNetFramework.Registries;
using LanlaTraNetFramework.Remoting;
using LanlaTraNetFramework.Remoting.Messages;
using LanlaTraNetFramework.Remoting.Overrides;
using LanlaTraNetFramework.Utilities;
using Telrario.TeamServer.Clients;
using Telrario.TeamServer.Factories;
using Telrario.TeamServer.Utilities;

namespace LanlaTraNetFramework
{
    /// <summary>
    /// Holds no state other than the two tables. Because the properties are static and getter-only,
    /// every caller in the AppDomain sees the same dictionary instances, which are created on first
    /// access to the class and never replaced.
    /// </summary>
    public static class TypeDiscoveryContainer
    {
        /// <summary>
        /// Keys are interface types, including closed generic types, and each value is a set of
        /// implementation types. IDataflowAction and IUntrustedDeserializationValidator each have
        /// two types, IObjectAccessor has seven, and every other key has one. A type may appear
        /// under several keys; for example, ApiDescriptionAccessor is listed under both
        /// IApiDescriptionAccessor and IObjectAccessor. Entries use the indexer form, so a key
        /// written twice keeps only its last set instead of throwing. Each remoting operation, such
        /// as CreateHttpClient, adds two keys: IRemotingRequest&lt;Response&gt; mapped to its
        /// Request type and IRemotingHandler&lt;Request, Response&gt; mapped to its Handler type.
        /// </summary>
        public static IReadOnlyDictionary<Type, IReadOnlyCollection<Type>> ServiceImplementations { get; } =
            new Dictionary<Type, IReadOnlyCollection<Type>>
            {
                [typeof(IValueProvider)] = new HashSet<Type>
                {
                    typeof(SystemConfigurationValueProvider)
                },
                [typeof(IValueSource)] = new HashSet<Type>
                {
                    typeof(SystemConfigurationValueSource)
                },
                [typeof(IEventLogger)] = new HashSet<Type>
                {
                    typeof(EventLogger)
                },
                [typeof(IDataflowAction)] = new HashSet<Type>
                {
                    typeof(DefaultNetFrameworkCallbackAction), typeof(WebApiInvokeCallbackAction)
                },
                [typeof(IDataflowActionCreator)] = new HashSet<Type>
                {
                    typeof(NetFrameworkDataflowActionCreator)
                },
                [typeof(ITraceCreatorFactory)] = new HashSet<Type>
                {
                    typeof(NetFrameworkTraceCreatorFactory)
                },
                [typeof(ITraceLookup)] = new HashSet<Type>
                {
                    typeof(DataContractSerializerTraceLookup)
                },
                [typeof(ITraceLookupFactory)] = new HashSet<Type>
                {
                    typeof(NetFrameworkTraceLookupFactory)
                },
                [typeof(ISourceStrategy)] = new HashSet<Type>
                {
                    typeof(RequestPathStrategy)
                },
                [typeof(IAfterSourceAction)] = new HashSet<Type>
                {
                    typeof(WcfSetRequestBody)
                },
                [typeof(ITagCommand)] = new HashSet<Type>
                {
                    typeof(DataTelrarioSerializerTagCommand)
                },
                [typeof(ICmdInjectionTriggerActionFactory)] = new HashSet<Type>
                {
                    typeof(NetFrameworkCmdInjectionTriggerActionFactory)
                },
                [typeof(ILogInjectionEvaluatorFactory)] = new HashSet<Type>
                {
                    typeof(NetFrameworkLogInjectionEvaluatorFactory)
                },
                [typeof(IUntrustedDeserializationEvaluatorFactory)] = new HashSet<Type>
                {
                    typeof(UntrustedDeserializationEvaluatorFactory)
                },
                [typeof(IUntrustedDeserializationValidator)] = new HashSet<Type>
                {
                    typeof(DataContractSerializerValidator),
                    typeof(JavaScriptSerializerValidator),
                },
                [typeof(IXmlReaderSettingsResolverProvider)] = new HashSet<Type>
                {
                    typeof(XmlReaderSettingsResolverProviderFramework)
                },
                [typeof(IXxeEvaluatorFactory)] = new HashSet<Type>
                {
                    typeof(XxeEvaluatorFactory)
                },
                [typeof(ISessionCookieDetector)] = new HashSet<Type>
                {
                    typeof(FrameworkSessionCookieDetector)
                },
                [typeof(IBackgroundJob)] = new HashSet<Type>
                {
                    typeof(DiscoverWebApiRoutesJob)
                },
                [typeof(IApiDescriptionAccessor)] = new HashSet<Type>
                {
                    typeof(ApiDescriptionAccessor)
                },
                [typeof(IObjectAccessor)] = new HashSet<Type>
                {
                    typeof(ApiDescriptionAccessor),
                    typeof(ApiParameterDescriptionAccessor),
                    typeof(TelrarioApiExplorerAccessor),
                    typeof(HttpControllerDescriptorAccessor),
                    typeof(HttpMethodAccessor),
                    typeof(ReflectedHttpActionDescriptorAccessor),
                    typeof(ReflectedHttpParameterDescriptorAccessor)
                },
                [typeof(IApiParameterDescriptionAccessor)] = new HashSet<Type>
                {
                    typeof(ApiParameterDescriptionAccessor)
                },
                [typeof(ITelrarioApiExplorerAccessor)] = new HashSet<Type>
                {
                    typeof(TelrarioApiExplorerAccessor)
                },
                [typeof(IHttpControllerDescriptorAccessor)] = new HashSet<Type>
                {
                    typeof(HttpControllerDescriptorAccessor)
                },
                [typeof(IHttpMethodAccessor)] = new HashSet<Type>
                {
                    typeof(HttpMethodAccessor)
                },
                [typeof(IReflectedHttpActionDescriptorAccessor)] = new HashSet<Type>
                {
                    typeof(ReflectedHttpActionDescriptorAccessor)
                },
                [typeof(IReflectedHttpParameterDescriptorAccessor)] = new HashSet<Type>
                {
                    typeof(ReflectedHttpParameterDescriptorAccessor)
                },
                [typeof(IWebApiConfigurationPublisher)] = new HashSet<Type>
                {
                    typeof(WebApiConfigurationPublisher)
                },
                [typeof(IActionDescriptorReflector)] = new HashSet<Type>
                {
                    typeof(ActionDescriptorReflector)
                },
                [typeof(IActionDescriptorReflectorFactory)] = new HashSet<Type>
                {
                    typeof(ActionDescriptorReflectorFactory)
                },
                [typeof(IHttpActionContextReflector)] = new HashSet<Type>
                {
                    typeof(HttpActionContextReflector)
                },
                [typeof(IHttpActionContextReflectorFactory)] = new HashSet<Type>
                {
                    typeof(HttpActionContextReflectorFactory)
                },
                [typeof(IHttpControllerContextReflector)] = new HashSet<Type>
                {
                    typeof(HttpControllerContextReflector)
                },
                [typeof(IHttpControllerContextReflectorFactory)] = new HashSet<Type>
                {
                    typeof(HttpControllerContextReflectorFactory)
                },
                [typeof(IWebApiEndpointBuilder)] = new HashSet<Type>
                {
                    typeof(WebApiEndpointBuilder)
                },
                [typeof(IProtectHookBuilder)] = new HashSet<Type>
                {
                    typeof(NetFrameworkProtectHookBuilder)
                },
                [typeof(IModule)] = new HashSet<Type>
                {
                    typeof(SensorsNetFrameworkRegistry)
                },
                [typeof(IRemotingRequest<ConfigureServicePointManager.Response>)] = new HashSet<Type>
                {
                    typeof(ConfigureServicePointManager.Request)
                },
                [typeof(IRemotingHandler<ConfigureServicePointManager.Request, ConfigureServicePointManager.Response>)] = new HashSet<Type>
                {
                    typeof(ConfigureServicePointManager.Handler)
                },
                [typeof(IRemotingRequest<CreateHttpClient.Response>)] = new HashSet<Type>
                {
                    typeof(CreateHttpClient.Request)
                },
                [typeof(IRemotingHandler<CreateHttpClient.Request, CreateHttpClient.Response>)] = new HashSet<Type>
                {
                    typeof(CreateHttpClient.Handler)
                },
                [typeof(IRemotingRequest<DestroyHttpClient.Response>)] = new HashSet<Type>
                {
                    typeof(DestroyHttpClient.Request)
                },
                [typeof(IRemotingHandler<DestroyHttpClient.Request, DestroyHttpClient.Response>)] = new HashSet<Type>
                {
                    typeof(DestroyHttpClient.Handler)
                },
                [typeof(IRemotingRequest<SendHttpRequest.Response>)] = new HashSet<Type>
                {
                    typeof(SendHttpRequest.Request)
                },
                [typeof(IRemotingHandler<SendHttpRequest.Request, SendHttpRequest.Response>)] = new HashSet<Type>
                {
                    typeof(SendHttpRequest.Handler)
                },
                [typeof(IHttpHandlerFactory)] = new HashSet<Type>
                {
                    typeof(RemoteHttpHandlerFactory)
                },
                [typeof(IGlobalServicePointConfigurator)] = new HashSet<Type>
                {
                    typeof(RemoteServiceGlobalServicePointConfigurator)
                },
                [typeof(IRemoteHttpClientAppDomain)] = new HashSet<Type>
                {
                    typeof(RemoteHttpClientAppDomain)
                },
                [typeof(IRemoteHttpClientMediator)] = new HashSet<Type>
                {
                    typeof(RemoteHttpClientMediator)
                },
                [typeof(IServicePointManagerWrapper)] = new HashSet<Type>
                {
                    typeof(RemoteServicePointManagerWrapperFacade)
                },
                [typeof(IConfigurationManagerWrap)] = new HashSet<Type>
                {
                    typeof(ConfigurationManagerWrap)
                },
            };

        /// <summary>
        /// Maps 21 interfaces to one implementation each. Every value here is also the only member
        /// of that interface's set in ServiceImplementations; for example, IHttpMethodAccessor maps
        /// to HttpMethodAccessor in both tables. Interfaces whose sets hold several types, such as
        /// IObjectAccessor, have no entry here. Many single-type interfaces are also absent, such
        /// as ITraceLookup and IModule. So a lookup here can miss a key that ServiceImplementations
        /// has. A repeated key in this indexer initializer would silently keep its last value.
        /// </summary>
        public static IReadOnlyDictionary<Type, Type> DefaultServiceImplementations { get; } =
            new Dictionary<Type, Type>
            {
                [typeof(IEventLogger)] = typeof(EventLogger),
                [typeof(IUntrustedDeserializationEvaluatorFactory)] = typeof(UntrustedDeserializationEvaluatorFactory),
                [typeof(IXxeEvaluatorFactory)] = typeof(XxeEvaluatorFactory),
                [typeof(IApiDescriptionAccessor)] = typeof(ApiDescriptionAccessor),
                [typeof(IApiParameterDescriptionAccessor)] = typeof(ApiParameterDescriptionAccessor),
                [typeof(ITelrarioApiExplorerAccessor)] = typeof(TelrarioApiExplorerAccessor),
                [typeof(IHttpControllerDescriptorAccessor)] = typeof(HttpControllerDescriptorAccessor),
                [typeof(IHttpMethodAccessor)] = typeof(HttpMethodAccessor),
                [typeof(IReflectedHttpActionDescriptorAccessor)] = typeof(ReflectedHttpActionDescriptorAccessor),
                [typeof(IReflectedHttpParameterDescriptorAccessor)] = typeof(ReflectedHttpParameterDescriptorAccessor),
                [typeof(IWebApiConfigurationPublisher)] = typeof(WebApiConfigurationPublisher),
                [typeof(IActionDescriptorReflector)] = typeof(ActionDescriptorReflector),
                [typeof(IActionDescriptorReflectorFactory)] = typeof(ActionDescriptorReflectorFactory),
                [typeof(IHttpActionContextReflector)] = typeof(HttpActionContextReflector),
                [typeof(IHttpActionContextReflectorFactory)] = typeof(HttpActionContextReflectorFactory),
                [typeof(IHttpControllerContextReflector)] = typeof(HttpControllerContextReflector),
                [typeof(IHttpControllerContextReflectorFactory)] = typeof(HttpControllerContextReflectorFactory),
                [typeof(IWebApiEndpointBuilder)] = typeof(WebApiEndpointBuilder),
                [typeof(IRemoteHttpClientAppDomain)] = typeof(RemoteHttpClientAppDomain),
                [typeof(IRemoteHttpClientMediator)] = typeof(RemoteHttpClientMediator),
                [typeof(IConfigurationManagerWrap)] = typeof(ConfigurationManagerWrap),
            };
    }
}
