using System;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accessor for MiddlewareDelegate.
    /// </summary>
    public class MiddlewareDelegateAccessor : IMiddlewareDelegateAccessor, IObjectAccessor
    {
        /// <summary>
        /// Null when the instance is not a Func&lt;HttpContext, bool&gt;, so Target then returns
        /// null.
        /// </summary>
        private readonly Func<IMiddlewareDelegateTargetAccessor> _getTargetDelegate;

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
        /// A new target accessor is built on every read, so the delegate's current Target is what
        /// gets wrapped.
        /// </summary>
        public IMiddlewareDelegateTargetAccessor Target => _getTargetDelegate?.Invoke();


        /// <summary>
        /// Binding is only expected to succeed for a predicate delegate Func&lt;HttpContext,
        /// bool&gt;, the form a conditional branch uses.
        /// </summary>
        public MiddlewareDelegateAccessor(object instance)
        {
            Instance = instance;
            // The public Target property of a delegate is the closure or object it was bound to,
            // where the branch's matching state lives.
            var builder = Reflect.OnInstance(Instance, typeof(Func<Microsoft.AspNetCore.Http.HttpContext, bool>).FullName)
                .ForProperty("Target", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            _getTargetDelegate = builder.BuildGetValueDelegate(o => new MiddlewareDelegateTargetAccessor(o));
        }
    }
}
