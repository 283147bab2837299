namespace JalveMex.Framework.AzureFunctions
{
    /// <summary>
    /// Finds the entry points of an Azure Functions class by their trigger attributes.
    /// </summary>
    public interface IAzureFunctionsTriggerFinder
    {
        EntryPointMetadata[] Find(object instance);
    }
}
