namespace JalveMex.Reflection
{
    /// <summary>
    /// Produces the accessor through which a UseWhen branch's builder and predicate are read.
    /// </summary>
    public interface IUseWhenDelegateAccessorFactory
    {
        /// <summary>
        /// Builds a IUseWhenDelegateAccessor instance from a given Microsoft.AspNetCore.Builder.UseWhenMiddleware
        /// instance.
        /// </summary>
        /// <param name="instance">A Microsoft.AspNetCore.Builder.UseWhenMiddleware instance.</param>
        /// <returns>A IUseWhenDelegateAccessor instance.</returns>
        IUseWhenDelegateAccessor Create(object instance);
    }
}
