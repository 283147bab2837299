using System;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Provides type identity, and access to its info, to a concrete middleware instance.
    /// </summary>
    public interface IMiddlewareAccessor : IObjectAccessor
    {
        /// <summary>
        /// The concrete middleware type; Args holds the arguments passed when this type is
        /// instantiated.
        /// </summary>
        Type Type { get; }

        /// <summary>
        /// Gets the middleware arguments used when building an application pipeline.
        /// </summary>
        /// <returns>An array of arguments required when instantiating a middleware object.</returns>
        object[] Args { get; }
    }
}
