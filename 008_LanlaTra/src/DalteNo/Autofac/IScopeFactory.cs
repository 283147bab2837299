namespace DalteNo.Autofac
{
    /// <summary>
    /// Factory for creating Autofac lifetime scopes.
    /// </summary>
    public interface IScopeFactory
    {
        /// <summary>
        /// Creates a lifetime scope. If a key is provided, the scope will be a child of 
        /// the tagged lifetime scope with the specified key. If no key is provided, 
        /// the scope will be a child of the root lifetime scope which prevents the 
        /// child scope from being tagged as having a matchingScopeLifetimeTags.
        /// </summary>
        /// <param name="key">Optional key for tagging the lifetime scope.</param>
        /// <returns>New lifetime scope.</returns>
        IScope Create(object key = null);
    }
}
