using System;
using Autofac;
using Autofac.Features.ResolveAnything;

namespace DalteNo.Autofac
{
    public static class AutofacCompatibilityExtensions
    {
        /// <summary>
        /// Adds Module to ContainerBuilder.
        /// This is a wrapper around Autofac's ContainerBuilder.RegisterModule
        /// that adds exception handling.
        ///
        /// You can only add a Module to the ContainerBuilder once:
        /// If you try to add the same Module more than once, an exception is thrown.
        /// </summary>
        /// <typeparam name="T">Module type.</typeparam>
        /// <param name="builder">ContainerBuilder to add module to.</param>
        /// <returns>The ContainerBuilder with module added.</returns>
        public static ContainerBuilder AddRegistry<T>(this ContainerBuilder builder) where T : Module, new()
        {
            // The module's full type name is the marker key in builder.Properties. Any other
            // property stored under the same string would also block registration.
            if (builder.Properties.ContainsKey(typeof(T).FullName))
            {
                throw new ArgumentException(string.Format("Registry '{0}' has already been registered.", typeof(T)));
            }
            // The marker is added before RegisterModule. If module registration throws, a retry
            // for the same type is still rejected.
            builder.Properties.Add(typeof(T).FullName, true);
            builder.RegisterModule<T>();
            return builder;
        }

        /// <summary>
        /// Adds support for some common conventions that apply when resolving.
        /// These are:
        /// * Providing the container itself.
        /// * Providing concrete implementations for unregistered concrete types.
        /// </summary>
        /// <param name="builder">
        /// The <see cref="ContainerBuilder" /> instance to apply support to.
        /// </param>
        /// <returns>
        /// The <see cref="ContainerBuilder" /> instance used, for further configuration.
        /// </returns>
        public static ContainerBuilder WithTelrarioConventions(this ContainerBuilder builder)
        {
            // Stays null until the build callback runs, so resolving IContainer inside another
            // build callback registered earlier may yield null.
            IContainer container = null;

            // Simulate self-registration at build time
            builder.RegisterBuildCallback(c => container = (IContainer)c);

            // When a concrete type is requested but not registered, just register and resolve it.
            builder.RegisterSource(new AnyConcreteTypeNotAlreadyRegisteredSource());

            // A lambda is used because the container does not exist yet at registration time. The
            // captured variable is read on first resolve and then cached by SingleInstance.
            builder.Register(_ => container).AsSelf().SingleInstance();

            return builder;
        }
    }
}
