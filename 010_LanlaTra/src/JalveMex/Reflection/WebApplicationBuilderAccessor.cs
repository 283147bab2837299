using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// A utility class used to access an instance of MVC 6's <see cref="WebApplicationBuilder"/>,
    /// instead of having to access the raw object properties directly (re: reflection).
    /// </summary>
    /// <seealso cref="LanlaTra.Utilities.Reflection.IObjectAccessor" />
    public class WebApplicationBuilderAccessor : IWebApplicationBuilderAccessor
    {
        /// <summary>
        /// A reference to the function used to get the built application.
        /// </summary>
        private readonly Func<IWebApplicationAccessor> _getBuiltApplicationDelegate;

        /// <summary>
        /// Gets a value indicating whether this instance is fully bound.
        /// </summary>
        public bool IsFullyBound => Instance != null && this._getBuiltApplicationDelegate != null;

        /// <summary>
        /// Gets the instance being accessed.
        /// </summary>
        public object Instance { get; }

        /// <summary>
        /// Gets the app associated with the <see cref="WebApplicationBuilder"/>.
        /// </summary>
        public IWebApplicationAccessor BuiltApplication => this._getBuiltApplicationDelegate?.Invoke();

        /// <summary>
        /// Initializes a new instance of the <see cref="WebApplicationBuilderAccessor"/> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public WebApplicationBuilderAccessor(object instance)
        {
            // Keeping the raw instance lets IsFullyBound require both a non-null target and a
            // bound delegate. A null instance leaves the accessor unusable but constructed.
            this.Instance = instance;
            // _builtApplication is a private field rather than a property, so ForField is used. It
            // stays null until the builder has produced its app, and then the getter returns null
            // instead of wrapping it.
            _getBuiltApplicationDelegate = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Builder.WebApplicationBuilder")
                                                    .ForField("_builtApplication", BindingFlags.Instance | BindingFlags.NonPublic)
                                                    .BuildGetValueDelegate(o => o == null ? null : new WebApplicationAccessor(o));
        }
    }
}
