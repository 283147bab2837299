namespace DalteNo.Autofac
{
    /// <summary>
    /// Represents an Autofac lifetime scope.
    /// </summary>
    public interface IScope
    {
        /// <summary>
        /// Resolves the specified type from the container.
        /// </summary>
        /// <typeparam name="T">Type to resolve.</typeparam>
        /// <returns>Instance of the requested type.</returns>
        T Resolve<T>();
    }
}
