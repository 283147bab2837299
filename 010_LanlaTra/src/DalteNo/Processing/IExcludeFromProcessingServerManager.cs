namespace DalteNo.Processing
{
    /// <summary>
    /// Marks a processing server that ProcessingServerManager leaves out: it is never wrapped in a
    /// worker and never started by the manager.
    /// </summary>
    public interface IExcludeFromProcessingServerManager
    {
    }
}
