namespace DalteNo.Processing
{
    /// <summary>
    /// The process manager controls the starting up of the communication
    /// step at job initiation and shutdown of the communication step at
    /// job completion.
    /// </summary>
    public interface IProcessingServerManager
    {
        /// <summary>start up the submission thread process.</summary>
        void StartProcessing();

        /// <summary>Shutdown the submission thread process.</summary>
        void Shutdown();
    }
}
