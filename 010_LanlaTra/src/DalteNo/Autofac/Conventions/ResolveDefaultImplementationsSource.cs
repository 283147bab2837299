/*
 * Gives Autofac fallback registrations: when a typed service has no registration of its own, it
 * looks the service type up in a fixed map and registers the mapped implementation type on demand.
 * The map is built once in the constructor, and each request passes several early exits before one
 * registration is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Builder;
using Autofac.Core;


namespace DalteNo.Autofac.Conventions
{
    public class ResolveDefaultImplementationsSource : IRegistrationSource
    {

        private readonly IReadOnlyDictionary<Type, Type> _defaultImplementations;

        public bool IsAdapterForIndividualComponents => false;

        public ResolveDefaultImplementationsSource(IEnumerable<KeyValuePair<Type, Type>> enumerable)
        {
            // ToDictionary throws ArgumentException if two pairs share a service type, so each
            // service maps to exactly one implementation.
            _defaultImplementations = enumerable.ToDictionary(x => x.Key, x => x.Value);
        }
        public IEnumerable<IComponentRegistration> RegistrationsFor(Service service, Func<Service, IEnumerable<ServiceRegistration>> registrationAccessor)
        {
            if (registrationAccessor == null)
                throw new ArgumentNullException(nameof(registrationAccessor));

            // Existing registrations take precedence, so this source adds nothing once anything
            // else serves the service.
            if (registrationAccessor(service).Any())
                return Enumerable.Empty<IComponentRegistration>();

            if (!(service is TypedService typedService) || typedService.ServiceType == typeof(string))
                return Enumerable.Empty<IComponentRegistration>();

            var serviceType = typedService.ServiceType;


            if (!_defaultImplementations.TryGetValue(serviceType, out var implementationType))
                return Enumerable.Empty<IComponentRegistration>();


            // The opt-out attribute is read from the service type, not from the implementation.
            if (serviceType.CustomAttributes.Any(x => x.AttributeType == typeof(DoNotAutoRegisterAttribute)))
                return Enumerable.Empty<IComponentRegistration>();


            IComponentRegistration registration = RegistrationBuilder.CreateRegistration(
            RegistrationBuilder.ForType(implementationType).As(service));

            return new[] { registration };

        }    
    }
}
