using System;
using DalteNo.Logs;
using LanlaTra.Model.Http;
using NLog;

namespace LanlaTra.Product.Assess.DeadZones {
    /// <summary>
    /// Decides per thread whether analysis may be paused for a simple request and restores it when
    /// asked; all state lives in the thread's ShouldThreadBeAnalyzed flag.
    /// </summary>
    public class DeadZoneManager {
        private readonly IThreadDataContainer _threadDataContainer;
        private static readonly ILogger Logger = NLogManager.CreateLogger("DeadZoneManager");

        public DeadZoneManager(IThreadDataContainer threadDataContainer)
        {
            this._threadDataContainer = threadDataContainer;
        }

        /**
         * <summary>
         * Start the skip analysis by marking the ThreadData flag to false if needed.
         * </summary>
         */
        public bool TryStartSkipAnalysis() {
            var threadDataStatus = _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed;
            // A thread already excluded from analysis is left alone, so false here means "not
            // started by this call", not "request is unsafe".
            if (!threadDataStatus)
                return false;

            if (!ShouldSkipAnalysisBasedOnRequest())
                return false;
            
            // Returning true tells the caller this call flipped the flag, so it owns the matching
            // StopSkipAnalysis.
            _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = false;
            return true;
        }
        
        /**
         * <summary>
         *  Checks if the request should be analyzed, given certain parameters
         * </summary>
         * <remarks>
         * If the request is a GET, and it's not trying to assign to the __VIEWSTATE,
         * We should skip it's analysis
         * </remarks>
         */
        private bool ShouldSkipAnalysisBasedOnRequest() {
            var requestData = _threadDataContainer.ThreadData.Request;
            // Without request data there is nothing to judge, so analysis stays on.
            if (requestData == null) return false;
            
            // The method match is exact and case-sensitive; any query string mentioning
            // __VIEWSTATE keeps analysis on because page state can carry untrusted data.
            if (requestData.Method == "GET" && !requestData.QueryString.Contains("__VIEWSTATE"))
                return true;
            
            return false;
        }

        /**
         * <summary>
         * Stop skipping the thread analysis.
         * </summary>
         * <remarks>
         * Performed when a trigger event has been detected after the analysis was set to be skipped.
         * </remarks>
         */
        public void StopSkipAnalysis()
        {
            // Unconditional: this also turns analysis on for a thread that was off before
            // TryStartSkipAnalysis, so call it only after that returned true.
            _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = true;
        }
    }
}
