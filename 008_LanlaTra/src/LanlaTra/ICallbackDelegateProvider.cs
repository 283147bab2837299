using LanlaTra.Instrumentation.Delegates;

namespace LanlaTra;

/// <summary>
/// Serves as a provider to the C# callback-delegate
/// (<see cref="SensorCallbackDelegate"/>). *Note* that this callback-delegate 
/// must first be instantiated and populated by calling
/// <see cref="IDelegateHelper.CreateAndPopulateDataflowDelegate(string,DataflowDelegate,bool)"/>.
/// </summary>
public interface ICallbackDelegateProvider
{
    /// <summary>
    /// This has the type that CreateAndPopulateDataflowDelegate returns, so that method's result
    /// can back this property directly.
    /// </summary>
    DataflowDelegate SensorCallbackDelegate { get; }
}
