/*
 * Registers the .NET Framework implementations into the DryIoc container: configuration reading,
 * file watching, HTTP helpers, hook and trace builders, and evaluator factories. The system
 * configuration source is a singleton, and SystemConfigurationValueProvider receives it through
 * its constructor. A delegate computes the ConfigurationOverrides from runtime facts and replaces
 * any earlier registration of that type.
 */
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.DryIoc.Extensions;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Assess.DataFlow.Trigger.Preconditions;
using LanlaTra.Assess.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Assess.DataFlow.Trigger.Xxe;
using LanlaTra.Protect;
using LanlaTra.Utilities;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTraNetFramework.Assess.DataFlow.Propagation.Creators;
using LanlaTraNetFramework.Assess.DataFlow.Propagation.Lookups;
using LanlaTraNetFramework.Assess.DataFlow.Trigger.Xxe;
using LanlaTraNetFramework.Configurations;
using LanlaTraNetFramework.Sensors.DataFlow.Protect;
using LanlaTraNetFramework.Utilities;
using DryIoc;
using LanlaTraNetFramework.WebModule;

namespace LanlaTraNetFramework.Registries {

    /// <summary>
    /// Contains overrides for DryIoc object graph.
    /// </summary>
    public class SensorsNetFrameworkRegistry : IContainerRegistry
    {
        /// <summary>
        /// Registers singletons and services with the DryIoc Object graph.
        /// </summary>
        /// <param name="container"></param>
        public void Register(DryIoc.IRegistrator container)
        {
            // RegisterMany exposes the one singleton under its own type and its other service
            // types. The provider then shares the instance that reads through
            // IConfigurationManager.
            container.RegisterMany<SystemConfigurationValueSource>(Reuse.Singleton);
            // allowDisposableTransient stops DryIoc from rejecting a transient disposable. The
            // container does not track these instances, so whoever resolves one must dispose it.
            container.Register<IFileWatcher, FileWatcherWrap>(setup: Setup.With(allowDisposableTransient: true));

            container.Register<IHttpUtility, HttpUtilityWrap>();

            container.Register<TelrarioModuleInstance>();

            container.RegisterDelegate(
                resolverContext =>
                {
                    var runtimeUtil = resolverContext.Resolve<IRuntimeUtil>();
                    var environment = resolverContext.Resolve<IEnvironment>();
                    var isAzure = runtimeUtil.AzureEnvironment;
                    // Example: outside Azure, with NetCore true and IisOnly true, isWebApp is
                    // false. fileWatcherSourceEnabled is then false, so DisableFileSource becomes
                    // true.
                    var isWebApp = runtimeUtil.NetCore && !runtimeUtil.IisOnly;
                    var fileWatcherSourceEnabled = isAzure || isWebApp;

                    return new ConfigurationOverrides
                    {
                        DisableFileSource = !fileWatcherSourceEnabled
                    };
                },
                reuse: Reuse.Singleton,
                ifAlreadyRegistered: IfAlreadyRegistered.Replace);

            // Registrations without a reuse argument take the container's default reuse. This
            // builder is pinned to one shared instance.
            container.Register<IProtectHookBuilder, NetFrameworkProtectHookBuilder>(reuse: Reuse.Singleton);
            container.Register<IPropagationTraceBuilder, PropagationTraceBuilder>();
            container.Register<ITriggerEventBuilder, TriggerEventBuilder>();
            // Made.Of fixes which AppInfo constructor is used, and the container resolves both of
            // its arguments.
            container.Register<AppInfo>(made: Made.Of(() => new AppInfo(Arg.Of<IConfiguration>() ,Arg.Of<StartupContext>())), reuse: Reuse.Singleton);
            container.Register<ITraceLookupFactory, NetFrameworkTraceLookupFactory>();
            container.Register<ITraceCreatorFactory, NetFrameworkTraceCreatorFactory>();
            container.Register<IBeforeTriggerEvaluationFactory, BeforeTriggerEvaluationFactory>();
            container.Register<IConfigurationManager, ConfigurationManagerWrap>();
            container.Register<IValueProvider, SystemConfigurationValueProvider>();
            container.Register<IXxeEvaluatorFactory, XxeEvaluatorFactory>();
            // The fully qualified name picks the NetFramework factory over the same-named type in
            // the imported LanlaTra UntrustedDeserialization namespace.
            container.Register<IUntrustedDeserializationEvaluatorFactory, LanlaTraNetFramework.Assess.DataFlow.Trigger.UntrustedDeserialization.UntrustedDeserializationEvaluatorFactory>();
        }
    }
}
