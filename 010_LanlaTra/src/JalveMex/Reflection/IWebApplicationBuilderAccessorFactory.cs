/*
 * Wraps a middleware instance object in an IWebApplicationBuilderAccessor.
 */
namespace JalveMex.Reflection
{
    public interface IWebApplicationBuilderAccessorFactory
    {
        IWebApplicationBuilderAccessor Create(object middlewareInstance);
    }
}
