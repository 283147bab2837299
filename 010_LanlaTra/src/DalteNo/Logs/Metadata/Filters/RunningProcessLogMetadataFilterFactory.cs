/*
 * Hands out a new running-process filter on each call, all sharing one process wrapper.
 */
using DalteNo.Wrappers;

namespace DalteNo.Logs.Metadata.Filters
{
    public class RunningProcessLogMetadataFilterFactory : IRunningProcessLogMetadataFilterFactory
    {
        private readonly IProcessWrap _processWrap;

        public RunningProcessLogMetadataFilterFactory(IProcessWrap processWrap)
        {
            _processWrap = processWrap;
        }

        /// <summary>
        /// Each filter starts with an empty pid cache, so answers from an earlier pass are not
        /// reused.
        /// </summary>
        public IRunningProcessLogMetadataFilter Create()
        {
            return new RunningProcessLogMetadataFilter(_processWrap);
        }
    }
}
