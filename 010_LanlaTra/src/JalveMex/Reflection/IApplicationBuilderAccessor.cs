using System.Collections.Generic;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a concrete Microsoft.AspNetCore.Builder.ApplicationBuilder instance.
    /// </summary>
    public interface IApplicationBuilderAccessor : IObjectAccessor
    {
        /// <summary>
        /// The builder's registered components, each exposing a UseWhen target through
        /// IMiddlewareDelegateAccessorNew.
        /// </summary>
        IEnumerable<IMiddlewareDelegateAccessorNew> Components { get; }
    }
}
