using System;
using System.Linq;
using LanlaTra.Model.Http;

namespace LanlaTra.DeadZones
{
    /// <summary>
    /// Determines if the current request should be analyzed 
    /// </summary>
    public class DeadZoneManager
    {
        private readonly IRequestContext _requestContext;
        public DeadZoneManager(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        /// <summary>
        /// Pauses analysis for a function; when restricted to GET, only for a GET request
        /// which does not contain a __VIEWSTATE query parameter
        /// </summary>
        /// <param name="functionId"></param>
        public void StartSkipAnalysis(long functionId, bool restrictedToGet)
        {
            // A pause starts only while analysis is on, so a nested call during a pause is ignored
            // and the outermost function keeps the dead zone.
            if (_requestContext.ShouldRequestBeAnalyzed && _requestContext.DeadZone != null)
            {
                if (!ShouldEnterDeadZone(restrictedToGet))
                    return;

                _requestContext.DeadZone.EnterDeadZoneForFunction(functionId);

                // The id is stored before analysis is turned off, so the matching StopSkipAnalysis
                // call can resume it.
                _requestContext.ShouldRequestBeAnalyzed = false;
            }
        }

        private bool ShouldEnterDeadZone(bool restrictedToGet)
        {
            if (!restrictedToGet)
                return true;

            var currentRequest = _requestContext.Current;
            if (currentRequest == null)
                return false;

            // only a GET request without the viewstate in the query parameters enters the dead zone
            if (currentRequest.Method == "GET" && !currentRequest.QueryString.Contains("__VIEWSTATE"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stop ignoring actions requests when a function is leaving
        /// </summary>
        /// <param name="functionId"></param>
        public void StopSkipAnalysis(long functionId)
        {
            if (_requestContext.DeadZone != null)
            {
                // Only the function that started the pause resumes analysis; stops from other ids
                // are ignored.
                if (_requestContext.DeadZone.IsInDeadZoneForFunction(functionId))
                {
                    _requestContext.ShouldRequestBeAnalyzed = true;
                }
            }
        }
    }
}
