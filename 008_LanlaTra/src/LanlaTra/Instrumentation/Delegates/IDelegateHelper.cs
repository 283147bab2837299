using System;

namespace LanlaTra.Instrumentation.Delegates;

/// <summary>
/// This interface provides methods to aid in instantiating callback-delegates.
/// </summary>
public interface IDelegateHelper
{
    /// <summary>
    /// Provides the Type in which all delegates are defined as the 
    /// callback-delegate container.
    /// </summary>
    Type GetContainerClass();

    /// <summary>
    /// Instantiate a callback-delegate and invoke a lambda expression to populate it.
    /// </summary>
    /// <param name="delegateName">The name to assign to the new callback-delegate.</param>
    /// <param name="callback">The lambda expression that will populate the
    /// created callback-delegate. If passing in a class method, use the following
    /// syntax: YourClassInstancenameHere.YourMethodNameHere</param>
    /// <param name="allowDebugWorkaround">If true, <see cref="AppDomain.FirstChanceException"/>
    /// will be intentionally suppressed if the agents debugging logger is actively
    /// attached.</param>
    void CreateAndPopulateSingleObjectDelegate(
        string delegateName,
        SingleObjectDelegate callback,
        bool allowDebugWorkaround = true);

    /// <summary>
    /// Instantiate a parameterless callback-delegate, invoke a lambda expression to populate
    /// it and return it.
    /// </summary>
    /// <param name="delegateName">The name to assign to the new callback-delegate.</param>
    /// <param name="callback">The lambda expression that will populate the
    /// created callback-delegate. If passing in a class method, use the following
    /// syntax: YourClassInstancenameHere.YourMethodNameHere</param>
    /// <param name="allowDebugWorkaround">If true, <see cref="AppDomain.FirstChanceException"/>
    /// will be intentionally suppressed if the agents debugging logger is actively
    /// attached.</param>
    /// <returns>The instantiated and populated callback-delegate.</returns>
    DataflowDelegate CreateAndPopulateDataflowDelegate(
        string delegateName,
        DataflowDelegate callback,
        bool allowDebugWorkaround = true);

    /// <summary>
    /// Instantiate a callback-delegate with a return value and invoke a lambda expression
    /// to populate it.
    /// </summary>
    /// <param name="delegateName">The name to assign to the new callback-delegate.</param>
    /// <param name="callback">The lambda expression that will populate the
    /// created callback-delegate. If passing in a class method, use the following
    /// syntax: YourClassInstancenameHere.YourMethodNameHere</param>
    /// <param name="allowDebugWorkaround">If true, <see cref="AppDomain.FirstChanceException"/>
    /// will be intentionally suppressed if the agents debugging logger is actively
    /// attached.</param>
    void CreateAndPopulateDataflowWithReturnDelegate(
        string delegateName,
        DataflowWithReturnDelegate callback,
        bool allowDebugWorkaround = true);

    /// <summary>
    /// Instantiate a wrapped dataflow callback-delegate and invoke a lambda expression
    /// to populate it.
    /// </summary>
    /// <param name="delegateName">The name to assign to the new callback-delegate.</param>
    /// <param name="callback">The lambda expression that will populate the
    /// created callback-delegate. If passing in a class method, use the following
    /// syntax: YourClassInstancenameHere.YourMethodNameHere</param>
    /// <param name="allowDebugWorkaround">If true, <see cref="AppDomain.FirstChanceException"/>
    /// will be intentionally suppressed if the agents debugging logger is actively
    /// attached.</param>
    void CreateAndPopulateWrappedDataflowDelegate(
        string delegateName,
        WrappedDataflowDelegate callback,
        bool allowDebugWorkaround = true);

    /// <summary>
    /// Instantiate a GetBoolDelegate callback-delegate and invoke a lambda expression to populate
    /// it. Unlike most methods here it takes no allowDebugWorkaround parameter, so callers cannot
    /// ask for AppDomain.FirstChanceException to be suppressed while the agent's debugging logger
    /// is attached. A method group can be passed as the callback, as with the other methods.
    /// </summary>
    void CreateAndPopulateGetBoolDelegate(
        string delegateName,
        GetBoolDelegate callback);
    
    /// <summary>
    /// Instantiate a VoidDelegate callback-delegate and invoke a lambda expression to populate it.
    /// Like the GetBoolDelegate variant, it offers no allowDebugWorkaround parameter. It returns
    /// nothing, as all methods here do except CreateAndPopulateDataflowDelegate.
    /// </summary>
    void CreateAndPopulateVoidDelegate(
        string delegateName,
        VoidDelegate callback);

    /// <summary>
    /// Instantiate a RefStructSliceDelegate callback-delegate and invoke a lambda expression to
    /// populate it. As in the other methods that take it, allowDebugWorkaround defaults to true.
    /// FirstChanceException is therefore suppressed under the attached debugging logger unless the
    /// caller explicitly passes false.
    /// </summary>
    void CreateAndPopulateRefStructSliceDataflowDelegate(
        string delegateName,
        RefStructSliceDelegate callback,
        bool allowDebugWorkaround = true);

    /// <summary>
    /// Instantiate a single object delegate with a return value
    /// and invoke a lambda expression to populate it.
    /// </summary>
    /// <param name="delegateName">The name to assign to the new callback-delegate.</param>
    /// <param name="callback">The lambda expression that will populate the
    /// created callback-delegate. If passing in a class method, use the following
    /// syntax: YourClassInstancenameHere.YourMethodNameHere</param>
    /// <param name="allowDebugWorkaround">If true, <see cref="AppDomain.FirstChanceException"/>
    /// will be intentionally suppressed if the agents debugging logger is actively
    /// attached.</param>
    void CreateAndPopulateSingleObjectWithReturnDelegate(
        string delegateName,
        SingleObjectWithReturnDelegate callback,
        bool allowDebugWorkaround = true);
}
