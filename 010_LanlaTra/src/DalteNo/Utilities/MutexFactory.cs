using DalteNo.Logs;
using NLog;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Factory for creating an interprocess mutex
    /// </summary>
    public class MutexFactory : IMutexFactory
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MutexFactory()
        {
        }

        /// <summary>
        /// The logger is created once for each process and shared by all instances.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("MutexFactory");
    }
}
