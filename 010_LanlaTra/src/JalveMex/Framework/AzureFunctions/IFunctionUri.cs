/*
 * A function URI abstraction whose one member renders it as a string.
 */
namespace JalveMex.Framework.AzureFunctions
{
    public interface IFunctionUri
    {
        string AsUriString();
    }
}
