namespace DalteNo.Processing
{
    /// <summary>
    /// Provides state tracking for an instance of a processing server. Any other part of the application
    /// can utilize this to identify, interact with and manage server lifespan and thier own background jobs.
    /// </summary>
    public class ProcessingServerContext
    {
        public string InstanceId { get; }

        /// <summary>
        /// Only ever set from false to true; nothing here resets it, so one context records at most
        /// one shutdown request.
        /// </summary>
        public bool ProcessingServerShutdownRequested { get; private set; }

        public ProcessingServerContext(string instanceId)
        {
            InstanceId = instanceId;
        }

        /// <summary>
        /// If a job invokes this method the processing server hosting that job will suppresss its
        /// dedicacted application thread.
        /// </summary>
        public void ShutdownProcessingServer()
        {
            // This only sets a flag; stopping anything depends on whoever reads
            // ProcessingServerShutdownRequested.
            ProcessingServerShutdownRequested = true;
        }
    }
}
