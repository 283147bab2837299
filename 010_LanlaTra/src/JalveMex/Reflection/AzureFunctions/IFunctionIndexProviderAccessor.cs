using LanlaTra.Utilities.Reflection;

namespace JalveMex.Reflection.AzureFunctions
{
    /// <summary>
    /// Reads the function index of the Azure Functions host's function index provider.
    /// </summary>
    public interface IFunctionIndexProviderAccessor : IObjectAccessor
    {
        IFunctionIndexAccessor Index { get; }
    }
}
