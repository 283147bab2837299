using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection
{
    /// <summary>
    /// Accesses the inner state of the Microsoft.AspNetCore.Builder.WireSourcePipeline class.
    /// </summary>
    public interface IWireSourcePipelineAccessor : IObjectAccessor
    {
        /// <summary>
        /// Gives the same built-application view as IWebApplicationBuilderAccessor, reached through
        /// WireSourcePipeline instead.
        /// </summary>
        IWebApplicationAccessor BuiltApplication { get; }
    }
}
