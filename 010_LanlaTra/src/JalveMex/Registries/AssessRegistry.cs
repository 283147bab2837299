/*
 * Autofac module that wires the Assess feature's services into the container. It picks the thread
 * data container from a configuration flag, then registers route filters, route observers and
 * discoverers, source processing, trigger evaluator factories and response analysis helpers. It
 * also layers decorators over the source processor and the trigger evaluator factory.
 * Registrations without SingleInstance get a new instance on each resolve, while the singletons
 * are built once, on first resolve, and then shared.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using DalteNo.Configurations;
using LanlaTra;
using LanlaTra.Model.Http;
using LanlaTra.Assess;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;
using LanlaTra.Product.Assess.Dataflow.Trigger.Preconditions;
using LanlaTra.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using LanlaTra.Product.Assess.Dataflow.Trigger.Xxe;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Assess.ResponseAnalysis;
using JalveMex.Framework.AzureFunctions;
using JalveMex.Instrumentation.DiagnosticTimings;
using JalveMex.Product.Assess;
using JalveMex.Product.Assess.Dataflow.Trigger.CmdInjection;
using JalveMex.Product.Assess.Dataflow.Trigger.LogInjection;
using JalveMex.Product.Assess.Dataflow.Trigger.Preconditions;
using JalveMex.Product.Assess.Dataflow.Trigger.UntrustedDeserialization;
using JalveMex.Product.Assess.Dataflow.Trigger.UnvalidatedRedirect;
using JalveMex.Product.Assess.Dataflow.Trigger.Xxe;
using JalveMex.Product.Assess.RouteCoverage;
using JalveMex.Product.Assess.RouteCoverage.AzureFunctions;
using JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints;
using JalveMex.Product.Assess.RouteCoverage.Discoverers;
using JalveMex.Product.Assess.RouteCoverage.Observers;
using JalveMex.Product.Assess.ResponseAnalysis;
using Microsoft.AspNetCore.Http;
using System;

namespace JalveMex.Registries
{
                public class AssessRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<HttpContextAccessor>().As<IHttpContextAccessor>();
            
            // The choice is made inside the delegate, so the flag is read when
            // IThreadDataContainer is first resolved, not at Load. Because of SingleInstance, that
            // first answer holds for the container's lifetime, and changing the flag later has no
            // effect.
            builder.Register(context =>
            {
                if (context.Resolve<IConfiguration> ().GetBoolValue ("agent.dotnet.feature_flags.enable_thread_data_compatability_shims"))
                {
                    // With the flag on, the shim wraps the resolved async-local container together
                    // with the request, response and assess contexts, all taken from this
                    // container.
                    return new CompatibilityShimThreadDataContainer (context.Resolve <AsyncLocalThreadDataContainer> (),
                        context.Resolve<AsyncLocalBasedRequestContext> (),
                        context.Resolve <ResponseContext> (),
                        context.Resolve <AsyncLocalAssessContext> ());
                }

                return context.Resolve <AsyncLocalThreadDataContainer> () as IThreadDataContainer;
            })
                   .As<IThreadDataContainer>()
                   .SingleInstance();

            // There are four IRouteFilter registrations. Resolving IEnumerable<IRouteFilter>
            // yields all of them, while resolving a single IRouteFilter gets the last one
            // registered, GrpcRouteFilter.
            builder.RegisterType<AzureFunctionsInternalRouteFilter>().As<IRouteFilter>();
            builder.RegisterType<AzureFunctionsAdminRouteFilter>().As<IRouteFilter>();
            builder.RegisterType<AzureServiceBusGrpcEndpointRouteFilter>().As<IRouteFilter>();
            builder.RegisterType<GrpcRouteFilter>().As<IRouteFilter>();

            // Assess Route Mapping
            builder.RegisterType<MvcNetCoreRouteMapper>().As<IMvcNetCoreRouteMapper>().SingleInstance();
            // Every IObserveRoute and IRoutesDiscoverer type found through
            // TypeDiscoveryContainer.ServiceImplementations is registered as a shared singleton.
            builder.RegisterTypesOf<IObserveRoute>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IObserveRoute>()
                .SingleInstance();
            builder.RegisterTypesOf<IRoutesDiscoverer>(TypeDiscoveryContainer.ServiceImplementations)
                .As<IRoutesDiscoverer>()
                .SingleInstance();

            // Source processing
            builder.RegisterType<SourceProcessor>()
                .As<ISourceProcessor>()
                .SingleInstance();
            // Resolving ISourceProcessor returns WrappedSourceProcessor wrapping the
            // SourceProcessor singleton, so callers never get the bare processor.
            builder.RegisterDecorator<WrappedSourceProcessor, ISourceProcessor>();

            builder.RegisterType<SessionConfigRulesNetCore>()
                  .As<IBackgroundFindingProducer>()
                  .SingleInstance();


            // Trigger evaluators
            builder.RegisterType<NetCoreBeforeTriggerEvaluationFactory>()
                .As<IBeforeTriggerEvaluationFactory>();
            // The trigger factories have no lifetime set, so each resolve creates a fresh
            // instance.
            builder.RegisterType<NetCoreCmdInjectionTriggerActionFactory>()
                .As<ICmdInjectionTriggerActionFactory>();
            builder.RegisterType<NetCoreLogInjectionEvaluatorFactory>()
                .As<ILogInjectionEvaluatorFactory>();
            builder.RegisterType<NetCoreUntrustedDeserializationEvaluatorFactory>()
                .As<IUntrustedDeserializationEvaluatorFactory>();
            builder.RegisterType<NetCoreXxeEvaluatorFactory>()
                .As<IXxeEvaluatorFactory>();

            // Wraps whichever ITriggerEvaluatorFactory the container resolves in the
            // unvalidated-redirect decorator, so that service comes back decorated wherever it is
            // injected.
            builder.RegisterDecorator<UnvalidatedRedirectTriggerEvaluatorFactoryDecorator, ITriggerEvaluatorFactory>();

            // Delegate endpoints
            builder.RegisterType<DelegateEndpointsBuildContext>().As<IDelegateEndpointsBuildContext>().SingleInstance();

            // Server header analysis
            builder.RegisterType<DoNothingServerHeadersProvider>().As<IServerHeadersProvider>();

            // Session cookie analysis
            builder.RegisterType<CoreSessionCookieDetector>().As<ISessionCookieDetector>();

            // Azure Functions support
            builder.RegisterType<Framework.AzureFunctions.SourceRuleFactory>().As<ISpecializedSourceRuleFactory>().SingleInstance();
        }
    }
}
