using LanlaTra.Common.Apps;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.IO;

namespace LanlaTra.Product.Assess.DeadZones
{
    /// <summary>
    /// Flags threads to be skipped from assessment.
    /// </summary>
    public class DeadZonePlugin : ISensorPlugin
    {
        private readonly IDelegateHelper _delegateHelper;
        private readonly DeadZoneManager _deadZoneManager;
        private readonly IAssessScopeHelper _assessScopeHelper;

        public DeadZonePlugin(IDelegateHelper delegateHelper, DeadZoneManager deadZoneManager, IAssessScopeHelper assessScopeHelper)
        {
            _delegateHelper = delegateHelper;
            _deadZoneManager = deadZoneManager;
            _assessScopeHelper = assessScopeHelper;
        }

        public void Initialize()
        {
            _delegateHelper.CreateAndPopulateSingleObjectDelegate(
                "StartAnalysisSkipDelegate", 
                StartAnalysisSkipDelegate_Callback, 
                true);
            _delegateHelper.CreateAndPopulateSingleObjectDelegate(
                "StopAnalysisSkipDelegate", 
                StopAnalysisSkipDelegate_Callback, 
                true);
        }

        private void StartAnalysisSkipDelegate_Callback(object state)
        {
            using (var scope = _assessScopeHelper.StartScope(true))
            {
                if (state is object[] stateArray)
                {
                    if (stateArray.Length == 2)
                    {
                        _deadZoneManager.StartSkipAnalysis((long)stateArray[0], (bool)stateArray[1]);
                    }
                }
            }
        }

        private void StopAnalysisSkipDelegate_Callback(object state)
        {
            using (var scope = _assessScopeHelper.StartScope(true))
            {
                _deadZoneManager.StopSkipAnalysis((long)state);
            }
        }
    }
}
