using System;
using System.Linq;
using System.Reflection;
using DryIoc;
using DalteNo.DryIoc.Extensions.Scanning.Conventions;
using Factory = DryIoc.Factory;
using IContainer = DryIoc.IContainer;
using IResolver = DryIoc.IResolver;
using IResolverContext = DryIoc.IResolverContext;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// Extensions for scanning <see cref="Assembly">Assemblies</see> to apply <see cref="ConventionSet"/>'s.
    /// </summary>
    public static class AssemblyScanningExtensions
    {
        /// <summary>
        /// Scans an assembly for <see cref="IScanningConvention">conventions</see> and applies them.
        /// </summary>
        /// <param name="container">The container the conventions get applied to.</param>
        /// <param name="func">The <see cref="ScanContext"/> building function.</param>
        public static void Scan(this IRegistrator container, Action<ScanContext> func)
        {
            // Each scan gets its own factory set, so separate scans never overwrite each other's
            // factories.
            var factorySet = new ServiceFactorySet();
            AssemblyScanner scanner = new AssemblyScanner(factorySet);
            scanner.Scan(func);

            // Appending instead of replacing keeps the factory sets of earlier scans resolvable
            // alongside this one.
            container.RegisterDelegate<IServiceFactoryResolver>(_ => factorySet, ifAlreadyRegistered: IfAlreadyRegistered.AppendNewImplementation);
        }

        /// <summary>
        /// Indicates something to resolve scanned services if they are not already resolved.
        /// </summary>
        /// <param name="container">The container to resolve from.</param>
        /// <returns>A container with "unknown service resolution" logic applied.</returns>
        public static IContainer WithAssemblyScanning(this IContainer container)
        {
            // Scanned services are resolved only through this hook, so a container without it
            // ignores every scan's results.
            return
                container
                    .With(mv => mv.WithUnknownServiceResolvers(request =>
                    {
                        // The first factory set that knows the service wins, so when scans overlap
                        // the earlier registered set takes precedence.
                        foreach (var resolver in request.Container.ResolveMany<IServiceFactoryResolver>())
                        {
                            if (resolver.TryResolveServiceFactory(request, out var serviceFactory))
                            {
                                return serviceFactory;
                            }
                        }
                        // Null tells DryIoc the service stays unknown, leaving its usual
                        // unresolved handling in place.
                        return null;
                    }));
        }
    }
}
