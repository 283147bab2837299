/*
 * Runs a one-time start pass over a component context. It sets a "__StartOnActivate" flag in the
 * shared properties, resolves each IStartable registration and then each auto-activate
 * registration, and marks every processed registration so that later calls skip it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autofac.Core;

namespace Autofac.Builder
{
    internal static class StartableManager
    {
        internal static void StartStartableComponents(IDictionary<string, object> properties, IComponentContext componentContext)
        {
            var registry = componentContext.ComponentRegistry;

            try
            {
                // The flag is set before any resolve and removed in the outer finally, so it is
                // present only while this pass runs, even when a resolve throws.
                properties["__StartOnActivate"] = true;

                var service = new TypedService(typeof(IStartable));
                // Registrations that are already marked are skipped, so a second call does not
                // start a component again.
                foreach (var component in registry.RegistrationsFor(service).Where(r => !r.Metadata.ContainsKey("__AutoActivated")))
                {
                    try
                    {
                        var request = new ResolveRequest(service, component, Enumerable.Empty<Parameter>());
                        componentContext.ResolveComponent(request);
                    }
                    finally
                    {
                        // The mark is set in finally so a component whose resolve threw is not
                        // retried on a later call; the exception itself still leaves the method.
                        component.Metadata["__AutoActivated"] = true;
                    }
                }

                var autoActivate = new AutoActivateService();
                // The auto-activate pass runs only after the whole IStartable pass has finished
                // without throwing.
                foreach (var component in registry.RegistrationsFor(autoActivate).Where(r => !r.Metadata.ContainsKey("__AutoActivated")))
                {
                    try
                    {
                        var request = new ResolveRequest(autoActivate, component, Enumerable.Empty<Parameter>());
                        componentContext.ResolveComponent(request);
                    }
                    catch (DependencyResolutionException dependencyResolutionException)
                    {
                        // Only DependencyResolutionException is wrapped, with a message naming the
                        // failing component and the original kept as the inner exception; other
                        // exceptions pass through unchanged.
                        var message = string.Format(CultureInfo.CurrentCulture, ContainerBuilderResources.ErrorAutoActivating, component);

                        throw new DependencyResolutionException(message, dependencyResolutionException);
                    }
                    finally
                    {
                        component.Metadata["__AutoActivated"] = true;
                    }
                }
            }
            finally
            {
                properties.Remove("__StartOnActivate");
            }
        }
    }
}
