using System;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Interface for a type to hold delegates in a thread safe fashion, avoiding static properties.
    /// </summary>
    public interface IDelegateHelper
    {
        /// <summary>
        /// Returns the container class type whose static properties are properties where delegates are stored.
        /// </summary>
        /// <returns>Return the container class type whose static properties are properties where delegates are stored.</returns>
        Type GetContainerClass();

        /// <summary>
        /// Create a new delegate for the specified delegate name,
        /// call the specified callback with it, then store the new delegate in 
        /// the static container class under the class's static delegate name.
        /// Any existing delegates will be overwritten with the new delegate.
        /// </summary>
        /// <param name="delegateName">The static property name of the delegate to store.</param>
        /// <param name="callback">A callback called with the new reference for the delegate.</param>
        void CreateAndPopulateInstanceObjectDelegate(string delegateName, Action<object> callback);

        /// <summary>
        /// Create a new delegate for the specified delegate name,
        /// call the specified callback with it, then store the new delegate in 
        /// the static container class under the class's static delegate name.
        /// Any existing delegates will be overwritten with the new delegate.
        /// </summary>
        /// <param name="delegateName">The static property name of the delegate to store.</param>
        /// <param name="callback">A callback called with the new reference for the delegate.</param>
        void CreateAndPopulateInstanceBoolDelegate(string delegateName, Action<bool> callback);

        /// <summary>
        /// Create a new delegate for the specified delegate name,
        /// call the specified callback with it, then store the new delegate in 
        /// the static container class under the class's static delegate name.
        /// Any existing delegates will be overwritten with the new delegate.
        /// </summary>
        /// <param name="delegateName">The static property name of the delegate to store.</param>
        /// <param name="callback">A callback called with the new reference for the delegate.</param>
        void CreateAndPopulateInstanceFlagDelegate(string delegateName, Func<bool> callback);
    }
}
