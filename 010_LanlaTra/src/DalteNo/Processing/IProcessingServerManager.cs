/*
 * Two calls: StartProcessing to begin work and Shutdown to end it.
 */
namespace DalteNo.Processing
{
    public interface IProcessingServerManager
    {
        void StartProcessing();
        void Shutdown();
    }
}
