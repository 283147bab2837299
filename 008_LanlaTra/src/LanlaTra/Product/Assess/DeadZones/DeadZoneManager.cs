using System;
using LanlaTra.Common.Core.Infrastructure;
using LanlaTra.Instrumentation.Apps;
using LanlaTra.Instrumentation.WebPlatform;
using LanlaTra.Instrumentation.WebPlatform.Request;
using LanlaTra.IO;
using LanlaTra.Model;
using LanlaTra.Model.EntrySample;
using LanlaTra.Model.Trace;
using LanlaTra.Plugin.ResultManagement;
using LanlaTra.Plugin.SourcePointManagement;

namespace LanlaTra.Product.Assess.DeadZones
{
    /// <summary>
    /// Responsible for analyzing the entry and exit events for a DeadZone, enterings and exiting dead zones.
    /// And for checking signals and ensuring assessment runs again when exiting a dead zone.
    /// </summary>
    public class DeadZoneManager
    {
        private readonly IThreadDataContainer _threadDataContainer;

        public DeadZoneManager(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void StartSkipAnalysis(long functionId, bool restrictedToGet)
        {
            if (!_threadDataContainer.ThreadData.ShouldThreadBeAnalyzed)
            {
                return;
            }

            DeadZoneState deadZoneState = _threadDataContainer.ThreadData.DeadZone;
            if (deadZoneState != null)
            {
                if (!ShouldEnterDeadZone(restrictedToGet))
                {
                    return;
                }

                deadZoneState.EnterDeadZoneForFunction(functionId);
                _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = false;
            }
        }

        private bool ShouldEnterDeadZone(bool restrictedToGet)
        {
            if (!restrictedToGet)
            {
                return true;
            }

            LanlaTra.Model.Http.RequestData requestData = _threadDataContainer.ThreadData.Request;
            if (requestData == null || requestData.Method != "GET" || requestData.QueryString.Contains("__VIEWSTATE"))
            {
                return false;
            }

            return true;
        }

        public void StopSkipAnalysis(long functionId)
        {
            DeadZoneState deadZoneState = _threadDataContainer.ThreadData.DeadZone;
            if (deadZoneState != null)
            {
                if (deadZoneState.IsInDeadZoneForFunction(functionId))
                {
                    _threadDataContainer.ThreadData.ShouldThreadBeAnalyzed = true;
                }
            }
        }
    }
}
