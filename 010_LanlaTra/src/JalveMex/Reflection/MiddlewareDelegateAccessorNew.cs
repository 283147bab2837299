using System;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accessor for MiddlewareDelegateNew.
    /// </summary>
    public class MiddlewareDelegateAccessorNew : IMiddlewareDelegateAccessorNew, IObjectAccessor
    {
        /// <summary>
        /// Null when the instance is not a Func&lt;RequestDelegate, RequestDelegate&gt;, so Target
        /// then returns null.
        /// </summary>
        private readonly Func<IUseWhenDelegateAccessor> _getTargetDelegate;

        /// <summary>
        /// Gets a value indicating whether this accessor
        /// has been fully bound to the wrapped object instance and its expected properties.
        /// </summary>
        /// <remarks>
        /// Done using the LanlaTra.Utilities.Reflection infrastructure in order to create an accessor of the
        /// basic types needed.
        /// </remarks>
        /// <seealso cref="LanlaTra.Utilities.Reflection"/>
        public bool IsFullyBound => _getTargetDelegate != null;

        /// <summary>
        /// Gets the wrapped instance.
        /// </summary>
        public object Instance { get; set; }

        /// <summary>
        /// Each read wraps the delegate's current Target in a new UseWhenDelegateAccessor.
        /// </summary>
        public IUseWhenDelegateAccessor Target => _getTargetDelegate?.Invoke();


        /// <summary>
        /// Same approach as MiddlewareDelegateAccessor, but bound to the middleware factory
        /// delegate shape that the builder stores.
        /// </summary>
        public MiddlewareDelegateAccessorNew(object instance)
        {
            Instance = instance;
            // Matching on the full type name means a predicate delegate will not bind here, and a
            // factory delegate will not bind in the other accessor.
            var builder = Reflect.OnInstance(Instance, typeof(Func<Microsoft.AspNetCore.Http.RequestDelegate, Microsoft.AspNetCore.Http.RequestDelegate>).FullName)
                .ForProperty("Target", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            _getTargetDelegate = builder.BuildGetValueDelegate(o => new UseWhenDelegateAccessor(o));
        }
    }
}
