/*
 * Wraps a middleware instance object in an IWireSourcePipelineAccessor.
 */
namespace JalveMex.Reflection
{
    public interface IWireSourcePipelineAccessorFactory
    {
        IWireSourcePipelineAccessor Create(object middlewareInstance);
    }
}
