/*
 * Registers the in-process ASP.NET sensor's services with Autofac when the module loads. Most
 * entries bind a concrete type to an interface, some as single shared instances and some as
 * decorators around an existing registration. The thread data container is picked by pipeline mode
 * at load time and by a configuration flag at first resolution. MVC route discovery is added only
 * when route coverage technologies include ASP.NET MVC. Background jobs, request contexts and
 * default implementations come from type discovery lists.
 */
using System;
using System.Linq;
using System.Web;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.AspNet.RouteCoverage;
using LanlaTra.AspNet.Tray;
using DalteNo.Configurations;
using DalteNo.Processing;
using DalteNo.Telemetry;
using DalteNo.Utilities;
using LanlaTra.AspNet.Framework;
using LanlaTra.AspNet.Framework.Pipeline;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Instrumentation.Actions;
using LanlaTra.AspNet.Instrumentation.DiagnosticTimings;
using LanlaTra.AspNet.Product.Assess.Dataflow;
using LanlaTra.AspNet.Product.Assess.Dataflow.Trigger;
using LanlaTra.AspNet.Assess.FileAnalysis;
using LanlaTra.AspNet.Product.Assess.ResponseAnalysis;
using LanlaTra.AspNet.Product.Assess.RouteCoverage;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc;
using LanlaTra.AspNet.Product.Protect;
using LanlaTra.AspNet.Telemetry;
using LanlaTra.AspNet.Telemetry.Getters;
using LanlaTra.AspNet.Utilities;
using LanlaTra.Diagnostics;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules.Deserialization;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Product.Assess.Dataflow;

namespace LanlaTra.AspNet.Registries
{
	public class SensorsAspNetRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<NetFrameworkInProcessVersionProvider>().As<INetFrameworkVersionProvider>();

			// special cased because we need the IAspNetPipelineHooks dependency to be in place before listeners are initialized
			builder.RegisterType<AspNetPipelineHooks>()
				.As<IAspNetPipelineHooks>()
				.SingleInstance();

			// RegisterDecorator wraps whatever IPipelineHttpModule is registered, so resolving
			// that interface yields the wrapper around it. The same pattern applies to the request
			// data, response capture and threading managers below.
			builder.RegisterDecorator<WrappedPipelineHttpModule, IPipelineHttpModule>();
			// Each listener registration adds to the IAspNetPipelineListener set instead of
			// replacing it. Resolving a collection returns all of them, while a single resolve
			// returns the last one registered.
			builder.RegisterType<WrappedAssessPipelineListener>().As<IAspNetPipelineListener>();
			builder.RegisterType<WrappedProtectPipelineListener>().As<IAspNetPipelineListener>();
			builder.RegisterType<WrappedInventoryPipelineListener>().As<IAspNetPipelineListener>();
			// Registered once with SingleInstance for both services, so the listener and the
			// publisher service resolve to one shared AspNetEventPublisher instance.
			builder.RegisterType<AspNetEventPublisher>().As<IAspNetPipelineListener>().As<IAspNetEventPublisher>().SingleInstance();

			builder.RegisterDecorator<WrappedRequestDataManager, IRequestDataManager>();
			builder.RegisterDecorator<WrappedResponseCaptureManager, IResponseCaptureManager>();

			// So long as we only support .NET Standard 2.0 for ASP.NET Core (the earliest version that advertises thread-safety)
			// or .NET 4.7.2 in-process ASP.NET, we can always use the ASP.NET thread data container safely.
			// (Other containers require assumptions that we can't make safely with these stricter requirements.)
			if (System.Web.HttpRuntime.UsingIntegratedPipeline)
			{
				// The feature flag is read on first resolution and the result is cached as a
				// single instance, so later flag changes have no effect. Example: integrated
				// pipeline with the flag true gives a shim around AspNetThreadDataContainer plus
				// the request, response and assess contexts; with the flag false it gives the
				// AspNetThreadDataContainer itself.
				builder.Register(context => context.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.feature_flags.enable_thread_data_compatability_shims")
					? (IThreadDataContainer)new CompatibilityShimThreadDataContainer(context.Resolve<AspNetThreadDataContainer>(), context.Resolve<ThreadStaticRequestContext>(), context.Resolve<ResponseContext>(), context.Resolve<AsyncLocalAssessContext>())
					: context.Resolve<AspNetThreadDataContainer>())
					.As<IThreadDataContainer>()
					.SingleInstance();
			}
			else
			{
				// The classic pipeline makes the same two-way choice, but with the thread-static
				// container as its base.
				builder.Register(context => context.Resolve<IConfiguration>().GetBoolValue("agent.dotnet.feature_flags.enable_thread_data_compatability_shims")
					? (IThreadDataContainer)new CompatibilityShimThreadDataContainer(context.Resolve<ThreadStaticThreadDataContainer>(), context.Resolve<ThreadStaticRequestContext>(), context.Resolve<ResponseContext>(), context.Resolve<AsyncLocalAssessContext>())
					: context.Resolve<ThreadStaticThreadDataContainer>())
					.As<IThreadDataContainer>()
					.SingleInstance();
			}

			builder.RegisterType<ThreadContextMap>()
				.As<IThreadContextMap>()
				.SingleInstance();

			// Three IDataflowActionCreator implementations are registered, each as its own single
			// instance. Code that needs all of them has to resolve the collection.
			builder
				.RegisterType<AspNetDataflowActionCreator>()
				.As<IDataflowActionCreator>()
				.SingleInstance();

			builder
				.RegisterType<NetFrameworkDataflowActionCreator>()
				.As<IDataflowActionCreator>()
				.SingleInstance();

			builder
				.RegisterType<Clr4DataflowActionCreator>()
				.As<IDataflowActionCreator>()
				.SingleInstance();

			// Both plugins share the ISensorPlugin service, so a collection resolve returns each,
			// as with the listeners.
			builder
				.RegisterType<AspnetSensorPlugin>()
				.As<ISensorPlugin>()
				.SingleInstance();

			builder
				.RegisterType<ThreadingPlugin>()
				.As<ISensorPlugin>()
				.SingleInstance();

			// Without SingleInstance this uses Autofac's per-dependency default, giving a new
			// AspNetHttpUtility to each consumer.
			builder
				.RegisterType<AspNetHttpUtility>()
				.As<IHttpUtility>();

			builder
				.RegisterType<AspNetServerHeadersProvider>()
				.As<IServerHeadersProvider>()
				.SingleInstance();

			builder
				.RegisterType<ChildDirectoryListProvider>()
				.As<IChildDirectoryListProvider>()
				.SingleInstance();

			builder
				.RegisterDecorator<WrappedThreadingManager, IThreadingManager>();

			// Per-dependency as well. The builder itself creates a fresh file-upload handler on
			// every leave-handler request for its rule.
			builder
				.RegisterType<AspNetProtectHookBuilder>()
				.As<IProtectHookBuilder>();

			builder.RegisterType<StructuredDataInputParser>()
				.As<IStructuredDataInputParser>()
				.SingleInstance();

			builder
				.RegisterType<ProbeAnalysisQueue>()
				.As<IProbeAnalysisQueue>()
				.SingleInstance();

			// The helper may return early, but that only skips its own MVC registrations;
			// everything registered below still runs.
			RegisterRouteDiscoverers(builder);

			// Both validators add to the IUntrustedDeserializationValidator collection rather than
			// one overriding the other.
			builder
				.RegisterType<LosFormatterValidator>()
				.As<IUntrustedDeserializationValidator>();

			builder
				.RegisterType<ObjectStateFormatterValidator>()
				.As<IUntrustedDeserializationValidator>();

			builder
				.RegisterType<AspNetPipelineModeGetter>().As<IAspNetPipelineModeGetter>();

			// Telemetry metadata providers
			builder
				.RegisterType<SensorsAspNetTelemetryDefaultTagGenerator>()
				.As<ITelemetryDefaultTagGenerator>();

			// Every IBackgroundJob implementation in the discovered service list is registered, so
			// a collection resolve runs through all of them.
			builder.RegisterTypesOf<IBackgroundJob>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IBackgroundJob>();

			// The response module's handler reads the request through IRequestContext, which the
			// compatibility shim keeps in step with the thread data when its feature flag is on.
			builder.RegisterTypesOf<IRequestContext>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IRequestContext>();

			builder.RegisterFallbackDefaultImplementations(TypeDiscoveryContainer.DefaultServiceImplementations);

			builder
				.RegisterType<AspNetHostingMode>()
				.As<IHostingMode>()
				.SingleInstance();

			// The page task and the exclusion registered next work as a pair. The task stores the
			// Page in protect metadata, and the exclusion reads it back to decide whether
			// deserialization is excluded.
			builder
				.RegisterType<PipelineHttpModulePageTask>()
				.As<IPipelineHttpModuleTask>();

			builder
				.RegisterType<UntrustedDeserializationProtectedViewExclusion>()
				.As<IContextExclusion>();
		}

		/// <summary>
		/// Web Forms route discovery is always registered. The predictor, pattern parser,
		/// discovered-route parser and MVC discover task are added only when the retrieved
		/// technologies contain "ASP.NET MVC".
		/// </summary>
		private static void RegisterRouteDiscoverers(ContainerBuilder builder)
		{
			builder
				.RegisterType<WebFormsDiscoverRoutesTask>()
				.As<IDiscoverRoutesTask>()
				.SingleInstance();

			// Technologies are retrieved once, when the module loads, so the MVC decision can't
			// change for an already built container.
			var isMvcDiscovererEnabled = RouteCoverageUtils.RetrieveTechnologies().Contains("ASP.NET MVC");

			if (!isMvcDiscovererEnabled)
			{
				return;
			}

			builder
				.RegisterType<MvcUrlPredictor>()
				.As<IMvcUrlPredictor>();

			builder
				.RegisterType<SystemWebMvcRoutePatternParser>()
				.As<IMvcRoutePatternParser>();

			builder
				.RegisterType<MvcDiscoveredRouteParser>()
				.As<IDiscoveredRouteParser>();

			builder
				.RegisterType<MvcDiscoverRoutesTask>()
				.As<IDiscoverRoutesTask>()
				.SingleInstance();
		}
	}
}
