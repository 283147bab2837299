using System;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// The delegate helper
    /// </summary>
    public interface IDelegateHelper
    {
        /// <summary>
        /// Return the type of the delegate helper container
        /// </summary>
        Type GetContainerClass();

        /// <summary>
        /// Create an object delegate with the given name and hook it to populate a callback with an instance.
        /// </summary>
        /// <param name="delegateName">the name of the delegate in the dynamic delegate container</param>
        /// <param name="callback">function to callback with the instance</param>
        void CreateAndPopulateInstanceObjectDelegate(string delegateName, Action<object> callback, bool allowDebugWorkaround = true);

        /// <summary>
        /// Create an bool delegate with the given name and hook it to populate a callback with an instance.
        /// </summary>
        /// <param name="delegateName">the name of the delegate in the dynamic delegate container</param>
        /// <param name="callback">function to callback with the instance</param>
        void CreateAndPopulateInstanceBoolDelegate(string delegateName, Action<bool> callback);

        /// <summary>
        /// Create a flag delegate with the given name and hook it to populate a callback with an instance.
        /// </summary>
        /// <param name="delegateName">the name of the delegate in the dynamic delegate container</param>
        /// <param name="callback">function to callback with the flag</param>
        void CreateAndPopulateInstanceFlagDelegate(string delegateName, Func<bool> callback);
    }
}
