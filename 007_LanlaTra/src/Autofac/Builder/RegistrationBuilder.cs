using System;
using System.Collections.Generic;

using Autofac.Core;

namespace Autofac.Builder
{
    /// <summary>
    /// Keeps the "__RegistrationOrder" metadata entry so a registration built from another one
    /// keeps the position of its source.
    /// </summary>
    internal static class RegistrationOrderExtensions
    {
        internal static long GetRegistrationOrder(this IComponentRegistration registration)
        {
            // A registration without the entry sorts after every ordered one, since long.MaxValue
            // is the largest order possible. The cast assumes the stored value is a boxed long.
            return registration.Metadata.TryGetValue("__RegistrationOrder", out var result) ? (long)result : long.MaxValue;
        }

        internal static IRegistrationBuilder<TLimit, TActivatorData, TSingleRegistrationStyle> InheritRegistrationOrderFrom<TLimit, TActivatorData, TSingleRegistrationStyle>(this IRegistrationBuilder<TLimit, TActivatorData, TSingleRegistrationStyle> registration, IComponentRegistration source) where TSingleRegistrationStyle : SingleRegistrationStyle
        {
            var registrationOrder = source.GetRegistrationOrder();
            // Overwrites any order already set; if the source has no entry, long.MaxValue is
            // copied.
            registration.RegistrationData.Metadata["__RegistrationOrder"] = registrationOrder;

            return registration;
        }
    }

    /// <summary>
    /// Captures an object directly as the activator -- this is what should be
    /// used by the TActivatorData after the data flows into the ComponentRegistration.
    /// </summary>
    public class SimpleActivatorData : IConcreteActivatorData
    {
        public SimpleActivatorData(IInstanceActivator activator)
        {
            if (activator == null)
            {
                throw new ArgumentNullException(nameof(activator));
            }

            this.Activator = activator;
        }

        public IInstanceActivator Activator { get; }
    }

    /// <summary>
    /// Tracks options related to registration style.
    /// </summary>
    public class SingleRegistrationStyle
    {
        public SingleRegistrationStyle()
        {
            // Every style starts with a fresh Id and an empty handler list.
            this.Id = Guid.NewGuid();
            this.RegisteredHandlers = new List<EventHandler<ComponentRegisteredEventArgs>>();
        }

        public bool PreserveDefaults { get; set; }

        public Guid Id { get; set; }

        /// <summary>
        /// Gets the collection of <see cref="System.EventHandler{TEvent}"/> for the
        /// <see cref="IComponentRegistration.Registered"/> event.
        /// </summary>
        public ICollection<EventHandler<ComponentRegisteredEventArgs>> RegisteredHandlers { get; }

        public IComponentRegistration Target { get; set; }

        public bool IsAdapterForIndividualComponent { get; set; }
    }
}
