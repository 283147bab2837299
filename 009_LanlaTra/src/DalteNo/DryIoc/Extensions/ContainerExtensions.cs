using DryIoc;

namespace DalteNo.DryIoc.Extensions
{
    /// <summary>
    /// Extensions for extending a <see cref="IContainer"/>.
    /// </summary>
    public static class ContainerExtensions
    {
        /// <summary>
        /// Creates a new container with Telrario DryIoc conventions.
        /// </summary>
        /// <param name="container">The container to clone.</param>
        /// <returns>A <em>new</em> container instance with Telrario Agent DryIoc conventions applied.</returns>
        public static IContainer WithTelrarioConventions(this IContainer container)
        {
            // With returns a new container that shares registrations, so callers must use the
            // returned instance for the conventions to apply.
            return
                container.With(mq => mq
                    .WithConcreteTypeDynamicRegistrations() // Allow resolving unregistered concrete types.
                    .WithoutThrowOnRegisteringDisposableTransient()); // Don't throw on registering disposable transients.
        }
    }
}
