using System;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a concrete Microsoft.AspNetCore.Builder.UseMiddlewareExtensions+UseMiddlewareInterface instance.
    /// </summary>
    public interface IUseDelegateAccessor : IObjectAccessor
    {
        /// <summary>
        /// Gets the type of the middleare.
        /// </summary>
        /// <value>The type of the middleware.</value>
        Type Middleware { get; }
        /// <summary>
        /// The arguments registered with the middleware type, used when that type is instantiated.
        /// </summary>
        object[] Args { get; }
    }
}
