using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// A utility class used to access an instance of MVC 6's <see cref="WebApplication"/>,
    /// instead of having to access the raw object properties directly (re: reflection).
    /// </summary>
    /// <seealso cref="LanlaTra.Utilities.Reflection.IObjectAccessor" />
    public class WebApplicationAccessor : IWebApplicationAccessor
    {
        /// <summary>
        /// A reference to the function used to get the builder application.
        /// </summary>
        private readonly Func<IApplicationBuilderAccessor> _getApplicationBuilderDelegate;

        /// <summary>
        /// Gets a value indicating whether this instance is fully bound.
        /// </summary>
        public bool IsFullyBound => Instance != null && this._getApplicationBuilderDelegate != null;

        /// <summary>
        /// Gets the instance being accessed.
        /// </summary>
        public object Instance { get; }

        /// <summary>
        /// Gets the application builder associated with the
        /// current <see cref="WebApplication"/>.
        /// </summary>
        public IApplicationBuilderAccessor ApplicationBuilder => this._getApplicationBuilderDelegate?.Invoke();

        /// <summary>
        /// Initializes a new instance of the <see cref="WebApplicationAccessor"/> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public WebApplicationAccessor(object instance)
        {
            // Instance is stored before binding so that IsFullyBound reports false when the
            // instance is null, even if a delegate is built.
            this.Instance = instance;
            // ApplicationBuilder is non-public on WebApplication, so it is read through reflection
            // and wrapped per call. A null builder yields null rather than an accessor around
            // null, so callers need only one null check.
            _getApplicationBuilderDelegate = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Builder.WebApplication")
                                                    .ForProperty(nameof(ApplicationBuilder), BindingFlags.Instance | BindingFlags.NonPublic)
                                                    .BuildGetValueDelegate(o => o == null ? null : new ApplicationBuilderAccessor(o));
        }
    }
}
