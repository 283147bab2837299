using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accessor for MiddlewareComponents.
    /// </summary>
    public class MiddlewareComponentsAccessor : IMiddlewareComponentsAccessor, IObjectAccessor
    {
        /// <summary>
        /// Stays null when the reflection binding fails, which is what IsFullyBound reports.
        /// </summary>
        private readonly Func<IEnumerable<IMiddlewareAccessor>> _getMiddlewareComponentsDelegate;


        /// <summary>
        /// Gets a value indicating whether this accessor
        /// has been fully bound to the wrapped object instance and its expected properties.
        /// </summary>
        /// <remarks>
        /// Done using the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        public bool IsFullyBound => _getMiddlewareComponentsDelegate != null;

        /// <summary>
        /// Gets the wrapped instance.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// A collection of wrapped accessor (of type MiddlewareAccessor).
        /// </summary>
        public IEnumerable<IMiddlewareAccessor> MiddlewareComponents => _getMiddlewareComponentsDelegate?.Invoke();


        /// <summary>
        /// Initializes a new instance of the <see cref="MiddlewareComponentsAccessor"/> class.
        /// </summary>
        /// <param name="instance">An instance of the type to be wrapped.</param>
        /// <remarks>
        /// Done using the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        public MiddlewareComponentsAccessor(object instance)
        {

            // Instance is set before binding so it stays available even when the private field
            // cannot be found.
            Instance = instance;
            // Binds to the private _components field of ApplicationBuilder, which holds each
            // registered middleware in registration order.
            var builder = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Builder.ApplicationBuilder")
                .ForField("_components", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            // The projection is lazy, so each enumeration reads the field again and wraps every
            // middleware in a new MiddlewareAccessor.
            _getMiddlewareComponentsDelegate = builder.BuildGetValueDelegate<IEnumerable<IMiddlewareAccessor>>(input => {
                // If the field holds anything other than a list of middleware factories, callers
                // get an empty sequence instead of an error.
                if (input is IList<Func<RequestDelegate, RequestDelegate>> itemsList) {
                    return itemsList.Select(item => new MiddlewareAccessor(item));
                }

                // An empty result covers both a builder with no middleware and a field of an
                // unexpected type.
                return Enumerable.Empty<IMiddlewareAccessor>();
            });
        }
    }
}
