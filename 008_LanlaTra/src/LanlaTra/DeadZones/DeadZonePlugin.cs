/*
 * Registers two named delegates whose callbacks forward to DeadZoneManager to start and stop
 * skipping analysis for a function, each call running inside a ScopeHelper built on the propagator
 * scope.
 */
using LanlaTra.Assess;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.DeadZones
{
    /// <summary>
    /// Sets up request filtering checks on IRequestContext so that analysis is skipped where possible
    /// </summary>
    public class DeadZonePlugin : ISensorPlugin
    {
        private readonly IDelegateHelper _delegateHelper;
        private readonly DeadZoneManager _deadZoneManager;
        private readonly IPropagatorScope _propagatorScope;

        public DeadZonePlugin(IDelegateHelper delegateHelper, DeadZoneManager deadZoneManager, IPropagatorScope propagatorScope)
        {
            _delegateHelper = delegateHelper;
            _deadZoneManager = deadZoneManager;
            _propagatorScope = propagatorScope;
        }

        public void Initialize()
        {
            _delegateHelper.CreateAndPopulateSingleObjectDelegate("StartAnalysisSkipDelegate", StartAnalysisSkipDelegate_Callback, true);
            _delegateHelper.CreateAndPopulateSingleObjectDelegate("StopAnalysisSkipDelegate", StopAnalysisSkipDelegate_Callback, true);
        }

        private void StartAnalysisSkipDelegate_Callback(object state)
        {
            using (var helper = new ScopeHelper(_propagatorScope))
            {
                // State other than a two-element array is ignored; the elements must be a boxed
                // long function id and a boxed bool GET restriction, or the casts throw.
                var args = state as object[];
                if (args != null && args.Length == 2)
                    _deadZoneManager.StartSkipAnalysis((long)args[0], (bool)args[1]);
            }
        }

        private void StopAnalysisSkipDelegate_Callback(object state)
        {
            using (var helper = new ScopeHelper(_propagatorScope))
            {
                // State must be a boxed long; analysis resumes only if this id is the one last
                // entered into the dead zone.
                _deadZoneManager.StopSkipAnalysis((long)state);
            }
        }
    }
}
