using System;
using System.Reflection;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// A utility class used to access an instance of MVC 6's <see cref="WebApplicationBuilder+WireSourcePipeline"/>,
    /// instead of having to access the raw object properties directly (re: reflection).
    /// </summary>
    /// <seealso cref="LanlaTra.Utilities.Reflection.IObjectAccessor" />
    public class WireSourcePipelineAccessor : IWireSourcePipelineAccessor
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
        /// Gets the app associated with the <see cref="WebApplicationBuilder+WireSourcePipeline"/>.
        /// </summary>
        public IWebApplicationAccessor BuiltApplication => this._getBuiltApplicationDelegate?.Invoke();

        /// <summary>
        /// Initializes a new instance of the <see cref="WireSourcePipelineAccessor"/> class.
        /// </summary>
        /// <param name="instance">The instance.</param>
        public WireSourcePipelineAccessor(object instance)
        {
            // The raw instance is kept so IsFullyBound can fail on a null target even when a
            // getter delegate exists.
            this.Instance = instance;
            // The nested type name uses the reflection "+" separator, not ".", so the type match
            // works. The private _builtApplication field is read on each access, and a null value
            // gives a null accessor, not a wrapper.
            _getBuiltApplicationDelegate = Reflect.OnInstance(instance, "Microsoft.AspNetCore.Builder.WebApplicationBuilder+WireSourcePipeline")
                                                    .ForField("_builtApplication", BindingFlags.Instance | BindingFlags.NonPublic)
                                                    .BuildGetValueDelegate(o => o == null ? null : new WebApplicationAccessor(o));
        }
    }
}
