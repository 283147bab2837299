/*
 * Switches off analysis of the current thread for GET requests whose query string contains
 * __VIEWSTATE, and can switch it back on afterwards. TrySkipAnalysisForDeterminePostBackMode
 * returns true only when it changed the thread flag from on to off.
 * ResumeAnalysisForDeterminePostBackMode sets the flag to true unconditionally, so callers should
 * call it only after a true result, or it would turn on analysis for a thread that had it off.
 */
using DalteNo.Logs;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.Dataflow
{
    public class DeterminePostBackSkipManager
    {
        private readonly IThreadDataContainer _threadDataContainer;

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DeterminePostBackSkipManager));

        public DeterminePostBackSkipManager(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Returning false when analysis is already off tells the caller there is nothing to resume
        /// later.
        /// </summary>
        public bool TrySkipAnalysisForDeterminePostBackMode()
        {
            if (_threadDataContainer.ThreadData.ShouldThreadBeAnalyzed == false)
            {
                return false;
            }

            // check if this is a GET request that we expect to come from determinePostBackMode, and stop analysis if so
            if (ShouldSkipAnalysisBasedOnRequest() == true)
            {
                _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = false;
                return true;
            }

            return false;
        }

        private bool ShouldSkipAnalysisBasedOnRequest()
        {
            // With no request on the thread, analysis is not skipped.
            var request = _threadDataContainer.ThreadData.Request;
            if (request == null)
            {
                return false;
            }

            // according to MSDN avoid GET request with __VIEWSATE as it's limited to 2048 bytes (https://msdn.microsoft.com/en-us/library/system.web.ui.hiddenfieldpage.determinepostbackmode)
            var isGetRequest = request.Method == "GET";
            // Both conditions must hold: a POST with __VIEWSTATE, or a GET without it, keeps
            // analysis running.
            if (!isGetRequest || !request.QueryString.Contains("__VIEWSTATE"))
            {
                return false;
            }

            return true;
        }

        public void ResumeAnalysisForDeterminePostBackMode()
        {
            _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = true;
        }
    }
}
