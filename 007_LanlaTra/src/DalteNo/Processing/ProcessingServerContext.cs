/*
 * Holds a processing server's instance ID and a one-way flag that ShutdownProcessingServer sets to
 * true; nothing here resets it.
 */
namespace DalteNo.Processing
{
    public class ProcessingServerContext
    {
        public string InstanceId { get; }

        public bool ProcessingServerShutdownRequested { get; private set; }

        public ProcessingServerContext(string instanceId)
        {
            InstanceId = instanceId;
        }

        public void ShutdownProcessingServer()
        {
            ProcessingServerShutdownRequested = true;
        }
    }
}
