using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the inner state of the Microsoft.AspNetCore.Builder.WebApplication class. 
    /// </summary>
    public interface IWebApplicationAccessor : IObjectAccessor
    {
        /// <summary>
        /// The application's inner builder, whose components describe the middleware pipeline.
        /// </summary>
        IApplicationBuilderAccessor ApplicationBuilder { get; }
    }
}
