namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// Object accessor that provides a thin layer on top of a system type for easy reflection access
    ///
    /// You should not implement this interface directly - use <see cref="IObjectAccessorFactory.Create{T}(object)"/>
    /// or generate an interface using the Source Generator to produce your own implementation of this accessor.
    /// </summary>
    public interface IObjectAccessor
    {
        /// <summary>
        /// Returns true if all accessor members were bound during instantiation
        /// </summary>
        bool IsFullyBound { get; }

        /// <summary>
        /// Returns the underlying instance this accessor is bound to or null
        /// </summary>
        object Instance { get; }
    }
}
