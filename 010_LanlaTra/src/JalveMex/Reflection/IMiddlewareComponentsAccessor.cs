using System.Collections.Generic;
using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a concrete Microsoft.AspNetCore.Builder.ApplicationBuilder.components
    /// instance. This type is currently used to wrap a Microsoft.AspNetCore.Builder.UseWhen
    /// branchBuilder instance. All middleware instances contained in this component instance
    /// are about to be described by this type.
    /// </summary>
    public interface IMiddlewareComponentsAccessor : IObjectAccessor
    {
        /// <summary>
        /// Each middleware registered in the wrapped components, in the same accessor form that
        /// IRouterMiddlewareProvider returns.
        /// </summary>
        IEnumerable<IMiddlewareAccessor> MiddlewareComponents { get; }
    }
}
