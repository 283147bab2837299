using System;

namespace LanlaTra.Utilities.Reflection
{
    /// <summary>
    /// ObjectAccessorFactory creates dynamic accessors for system types.
    /// These instances attempt to bind as many type members as possible.
    /// </summary>
    public interface IObjectAccessorFactory
    {
        /// <summary>
        /// Creates a dynamic accessor of type if it exists in loaded assemblies
        /// 
        /// The default is fully bound
        /// 
        /// If the type does not exist, a non-bound accessor with no type specific implementation is returned.
        /// 
        /// This method throws a ArgumentNullException, ArgumentException if type is null or not a reference type.
        /// </summary>
        object Create(Type type, object instance);

        /// <summary>
        /// Creates a dynamic accessor of type if it exists in loaded assemblies
        ///
        /// The default is fully bound
        ///
        /// If the type does not exist, a non-bound accessor with no type specific implementation is returned.
        ///
        /// This method throws a ArgumentNullException, ArgumentException if type is null or not a reference type.
        /// </summary>
        T Create<T>(object instance);
    }
}
