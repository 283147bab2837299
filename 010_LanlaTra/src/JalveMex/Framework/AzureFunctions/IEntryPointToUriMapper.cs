/*
 * Maps an Azure Functions entry point to a function URI abstraction.
 */
namespace JalveMex.Framework.AzureFunctions
{
    public interface IEntryPointToUriMapper
    {
        IFunctionUri Map(IEntryPoint entryPoint);
    }
}
