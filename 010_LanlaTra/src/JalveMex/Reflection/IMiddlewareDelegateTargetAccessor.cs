using LanlaTra.Utilities.Reflection;
using Microsoft.AspNetCore.Http;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the state of a Microsoft.AspNetCore.Builder.UseWhen target instance.
    /// </summary>
    public interface IMiddlewareDelegateTargetAccessor : IObjectAccessor
    {
        /// <summary>
        /// Nullable: null is distinct from an empty PathString, so check HasValue first.
        /// </summary>
        PathString? Path { get; }
    }
}
