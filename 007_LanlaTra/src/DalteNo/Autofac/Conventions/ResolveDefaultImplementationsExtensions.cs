using System;
using System.Collections.Generic;
using Autofac;
using Autofac.Features.Indexed;

namespace DalteNo.Autofac.Conventions
{
    /// <remarks>
    /// This extension method was written to address the following use case:
    ///  - There are currently modules registered that we do not want to move.
    ///  - It is necessary to register fallback default implementations for
    ///    services.
    ///     - For example, if there exists a type B that implements type A
    ///       through a non-system related module, but there is a wish to
    ///       register a default implementation D that only should resolve
    ///       when the service A is resolved without an implementation.
    /// The conventional approach of Autofac mentioned online involves modifying
    /// the modules registered to ensure the custom approach provided by
    /// Autofac will work.
    /// NamedService will be problematic for us because there are currently
    /// multiple services that are named in the inverted order we would need
    /// to name our services. For example, the type IMetadataBuilder!Http would
    /// be IHttpMetadataBuilder with this approach.
    /// </remarks>
    public static class ResolveDefaultImplementationsExtensions
    {
        /// <summary>
        /// Adds a registration source that resolves a fallback implementation for a service type.
        /// The dictionary maps each service type to its default implementation type; the source
        /// alone decides when the fallback is used.
        /// </summary>
        public static void RegisterFallbackDefaultImplementations(this ContainerBuilder builder, IReadOnlyDictionary<Type, Type> dictionary)
        {
            var resolveDefaultImplementationsSource = new ResolveDefaultImplementationsSource(dictionary);

            builder.RegisterSource(resolveDefaultImplementationsSource);
        }
    }
}
