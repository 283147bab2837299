/*
 * Exposes the middleware list held in a private field of an ASP.NET Core application builder. The
 * getter is bound by reflection once, in the constructor, and every read wraps the entries anew. A
 * failed binding leaves the accessor usable: Components returns null and IsFullyBound is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    public class ApplicationBuilderAccessor : IApplicationBuilderAccessor
    {
        /// <summary>
        /// True only when an instance was given and the field getter was bound, so callers check it
        /// before trusting Components.
        /// </summary>
        public bool IsFullyBound
        {
            get
            {
                return Instance != null &&
                       _getComponentsDelegate != null;
            }
        }

        public object Instance { get; }

        public IEnumerable<IMiddlewareDelegateAccessorNew> Components
        {
            get
            {
                if (_getComponentsDelegate == null)
                {
                    return null;
                }
                return _getComponentsDelegate();
            }
        }

        public ApplicationBuilderAccessor(object instance)
        {
            Instance = instance;
            var components = Reflect.OnInstance(instance, $"Microsoft.AspNetCore.Builder.ApplicationBuilder")
                                    .ForField($"_components", BindingFlags.Instance | BindingFlags.NonPublic);

            // The conversion casts the raw field value to a sequence of middleware factory
            // delegates and lazily wraps each item in a MiddlewareDelegateAccessorNew, so a value
            // of any other type yields null and each enumeration creates fresh wrappers.
            _getComponentsDelegate = components
                                     .BuildGetValueDelegate<IEnumerable<IMiddlewareDelegateAccessorNew>>(o => (o as IEnumerable<Func<RequestDelegate, RequestDelegate>>)
                                                                                                              ?.Select(c => new MiddlewareDelegateAccessorNew(c)));
        }

        private readonly Func<IEnumerable<IMiddlewareDelegateAccessorNew>> _getComponentsDelegate;
    }
}
