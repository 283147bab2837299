/*
 * Registers two named delegates through IDelegateHelper when Initialize is called. They run
 * DeadZoneManager's start-skip and stop-skip operations, each inside an assess scope.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;

namespace LanlaTra.Product.Assess.DeadZones
{
    public class DeadZonePlugin : ISensorPlugin
    {
        private readonly IDelegateHelper _delegateHelper;
        private readonly DeadZoneManager _deadZoneManager;
        private readonly IAssessScopeHelper _assessScopeHelper;

        public DeadZonePlugin(IDelegateHelper delegateHelper, DeadZoneManager deadZoneManager, IAssessScopeHelper assessScopeHelper)
        {
            this._delegateHelper = delegateHelper;
            this._deadZoneManager = deadZoneManager;
            this._assessScopeHelper = assessScopeHelper;
        }

        public void Initialize()
        {
            // The bool delegate returns TryStartSkipAnalysis's result. That result is true only
            // when the thread was being analyzed and the request is a GET whose query string lacks
            // "__VIEWSTATE".
            _delegateHelper.CreateAndPopulateGetBoolDelegate("StartAnalysisSkipDelegate", StartAnalysisSkipDelegate_Callback);
            _delegateHelper.CreateAndPopulateVoidDelegate("StopAnalysisSkipDelegate", StopAnalysisSkipDelegate_Callback);
        }

        private bool StartAnalysisSkipDelegate_Callback() {
            // The using declaration disposes the scope when the method exits, after the manager
            // call has returned.
            using var _ = _assessScopeHelper.StartScope(true);
            return _deadZoneManager.TryStartSkipAnalysis();
        }
        
        private void StopAnalysisSkipDelegate_Callback() {
            using var _ = _assessScopeHelper.StartScope(true);
            _deadZoneManager.StopSkipAnalysis();
        }
    }
}
