using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the inner state of the Microsoft.AspNetCore.Builder.WebApplicationBuilder class.
    /// </summary>
    public interface IWebApplicationBuilderAccessor : IObjectAccessor
    {
        /// <summary>
        /// The WebApplication produced by this builder.
        /// </summary>
        IWebApplicationAccessor BuiltApplication { get; }
    }
}
