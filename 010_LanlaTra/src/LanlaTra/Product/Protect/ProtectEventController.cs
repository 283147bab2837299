/*
 * Connects Protect policy rules to instrumented methods and runs the matching handler when a
 * hooked method is entered or left. Initialize, when "protect.enable" is on, registers the scope
 * and event callbacks through the delegate helper and builds two handler maps keyed by rule
 * ActionId from the policy. At call time the enter and after callbacks skip ignored applications,
 * calls already inside a protect event and events the manager ignores. They then open a
 * ProtectScopeHelper and an assess scope and run the handler for the rule id under a profiler
 * timer. AttackBlockedException is passed on to the hooked method's caller; any other exception is
 * logged and swallowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Product.Protect;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Delegates;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Startup;
using NLog;
using DalteNo.Configurations;
using DalteNo.Logs;

namespace LanlaTra.Product.Protect
{
    public class ProtectEventController : ISensorPlugin, IProtectCallbackDelegateProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectEventController");

        /// <summary>
        /// Enter handlers for rules without HookAfter, keyed by ActionId and matched against the
        /// ruleId the callbacks receive; filled only by Initialize.
        /// </summary>
        private readonly Dictionary<string, IMethodEnter> _methodEnterHandlers = new();
        /// <summary>
        /// Leave handlers for rules with HookAfter set, keyed the same way as the enter map.
        /// </summary>
        private readonly Dictionary<string, IProtectAfterEventHandler> _methodLeaveHandlers = new();
        /// <summary>
        /// Until this is true, MethodEnter and MethodLeave return without looking up any handler.
        /// </summary>
        private bool _initialized;
        private readonly IProtectManager _protectManager;
        private readonly IConfiguration _sensorConfig;
        private readonly SensorsInitState _sensorInitState;
        private readonly IProtectHookBuilder[] _hookBuilders;
        private readonly IDelegateHelper _delegateHelper;
        private readonly IPolicyProvider _policyProvider;
        private readonly IAssessScopeHelper _assessScopeHelper;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        public ProtectEventController(IConfiguration config, SensorsInitState sensorInitState, IProtectManager protectManager,
                IProtectHookBuilder[] hookBuilders, IDelegateHelper delegateHelper, IPolicyProvider policyProvider, IAssessScopeHelper assessScopeHelper, IThreadDataContainer threadDataContainer,
                ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _sensorConfig = config;
            _sensorInitState = sensorInitState;
            _protectManager = protectManager;
            _hookBuilders = hookBuilders;
            _delegateHelper = delegateHelper;
            _policyProvider = policyProvider;
            _assessScopeHelper = assessScopeHelper;
            _threadDataContainer = threadDataContainer;
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
        }

        public void Initialize()
        {
            // With Protect disabled, no delegates or handlers are registered, but the controller
            // is still marked initialized.
            if (!_sensorConfig.GetBoolValue("protect.enable"))
            {
                _initialized = true;
                return;
            }

            SetContainerDelegates();

            var policy = _policyProvider.GetPolicy();
            // A null policy or null ProtectRules gives an empty sequence; OfType drops rules that
            // aren't hook-method rules.
            var protectRules = policy == null ? Enumerable.Empty<ProtectHookMethodRule>() : policy.ProtectRules?.OfType<ProtectHookMethodRule>();
            protectRules ??= Enumerable.Empty<ProtectHookMethodRule>();

            foreach (var rule in protectRules)
            {
                if (rule.HookAfter)
                {
                    // Builders are asked in array order and the first non-null handler wins;
                    // DoNothingLeave keeps the rule id mapped so MethodLeave finds an entry
                    // instead of logging a warning.
                    var methodLeaver = _hookBuilders.Select(h => h.GetMethodLeaveHandlerForRule(rule)).FirstOrDefault(h => h != null) ??
                         new DoNothingLeave();
                    _methodLeaveHandlers.Add(rule.ActionId, methodLeaver);
                }
                else
                {
                    var methodEnter = _hookBuilders.Select(h => h.GetMethodEnterHandlerForRule(rule)).FirstOrDefault(h => h != null) ??
                         new DoNothingEnter();
                    // Dictionary.Add throws on a repeated ActionId, which ends Initialize before
                    // _initialized is set, so no handler runs afterwards.
                    _methodEnterHandlers.Add(rule.ActionId, methodEnter);
                }
            }

            _initialized = true;
        }

        /// <summary>
        /// Set only if every registration before it succeeds; otherwise it stays null.
        /// </summary>
        public DataflowDelegate ProtectAfterEventDelegate { get; private set; }

        private void SetContainerDelegates()
        {
            // Registrations run in order, so a failure stops the ones after it; the error is
            // logged and not rethrown.
            try
            {
                _delegateHelper.CreateAndPopulateGetBoolDelegate($"TryEnterProtectScopeDelegate", TryEnterProtectScope_Callback);
                _delegateHelper.CreateAndPopulateVoidDelegate("LeaveProtectScopeDelegate", LeaveProtectScope_Callback);
                _delegateHelper.CreateAndPopulateDataflowDelegate(
                    "ProtectEventDelegate", ProtectDelegate_Callback, true);
                ProtectAfterEventDelegate = _delegateHelper.CreateAndPopulateDataflowDelegate(
                    "ProtectAfterEventDelegate", ProtectAfterDelegate_Callback, true);
            }
            catch (InvalidCastException ice)
            {
                Logger.Error(ice, "Could not set ProtectEventController delegate fields. Protect mode will not work.");
            }
            catch (DelegateHelperException dhe)
            {
                Logger.Error(dhe, "Could not set ProtectEventController delegate fields. Protect mode will not work.");
            }
        }

        /// <summary>
        /// Returns true only when the thread should be analyzed and no protect event is active; in
        /// that case it also sets the flag that LeaveProtectScope_Callback clears. Each path
        /// reports its result to the profiler.
        /// </summary>
        private bool TryEnterProtectScope_Callback()
        {
            var ad = _threadDataContainer.ThreadData;
            if (!ad.ShouldThreadBeAnalyzed)
            {
                _telrarioMiniProfilerSensorProvider.TryEnterProtectScopeCallback(false);
                return false;
            }

            if (!ProtectScopeHelper.IsInsideProtectEvent)
            {
                ProtectScopeHelper.SetIsInsideProtectEvent(true);
                _telrarioMiniProfilerSensorProvider.TryEnterProtectScopeCallback(true);
                return true;
            }

            _telrarioMiniProfilerSensorProvider.TryEnterProtectScopeCallback(false);
            return false;
        }

        private void LeaveProtectScope_Callback()
        {
            _telrarioMiniProfilerSensorProvider.LeaveProtectScopeCallback();
            // Clears the flag whether or not the matching enter returned true.
            ProtectScopeHelper.SetIsInsideProtectEvent(false);
        }

        private void ProtectDelegate_Callback(string ruleId, object returnObject, object thisObject, object[] paramArray, object metaData)
        {
            // Three cheap guards run before any context or scope is created.
            if (_sensorInitState.ShouldIgnoreApplication) return;
            if (ProtectScopeHelper.IsInsideProtectEvent) return;
            if (_protectManager.ShouldIgnoreEvent()) return;

            // set the context of the method that has been entered in the protect policy
            var context = new DataflowContext(ruleId, returnObject, thisObject, paramArray, metaData);
            // Both using declarations are disposed when the method returns, after the catch
            // blocks, and in reverse order: the assess scope first, then this helper.
            using var protectScopeHelper = new ProtectScopeHelper();

            using var scope = _assessScopeHelper.StartScope(true);
            try
            {
                MethodEnter(ref context);
            }
            catch (AttackBlockedException)
            {
                // Rethrown so a blocked attack stops the hooked call; any other failure is only
                // logged, so the application keeps running.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unhandled exception during ProtectDelegate_Callback.");
            }
        }

        private void ProtectAfterDelegate_Callback(string ruleId, object returnObject, object thisObject, object[] paramArray, object metadata)
        {
            if (_sensorInitState.ShouldIgnoreApplication) return;
            if (ProtectScopeHelper.IsInsideProtectEvent) return;
            if (_protectManager.ShouldIgnoreEvent()) return;

            // set the context of the method leaving. This is only for rules where HookAfter is true
            var context = new DataflowContext(ruleId, returnObject, thisObject, paramArray, metadata);
            // Same scope handling and disposal order as ProtectDelegate_Callback.
            using var protectScopeHelper = new ProtectScopeHelper();

            using var scope = _assessScopeHelper.StartScope(true);
            try
            {
                MethodLeave(ref context);
            }
            catch (AttackBlockedException)
            {
                // As in the enter path, only a block is passed on to the hooked method's caller.
                throw;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Unhandled error in ProtectAfterDelegate_Callback.");
            }
        }

        // MethodEnter and MethodLeave are called for their respective rules by the agent
        // They look up an appropriate handler based on the type of rule
        // and call that handlers .Enter or .HandleEvent method to determine if an attack is occurring
        private void MethodEnter(ref DataflowContext context)
        {
            // Callbacks can arrive before Initialize has finished; they are ignored until then.
            if (!_initialized)
            {
                return;
            }

            if (_methodEnterHandlers.TryGetValue(context.RuleId, out var methodHandler))
            {
                try
                {
                    // The timer is disposed when the try block ends, and SinkObserved in finally
                    // runs even if Enter throws, for example with AttackBlockedException.
                    using var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(context.RuleId, methodHandler);
                    methodHandler.Enter(ref context);
                }

                finally
                {
                    _telrarioMiniProfilerSensorProvider.SinkObserved();
                }
            }
            else
            {
                // An unknown rule id runs nothing and only logs a warning.
                Logger.Warn("MethodEnter could not be found with id: " + context.RuleId);
            } 
        }

        private void MethodLeave(ref DataflowContext context)
        {
            if (!_initialized)
            {
                return;
            }

            // called for 'after' (i.e. non pre-emptive) rules
            if (_methodLeaveHandlers.TryGetValue(context.RuleId, out var methodHandler))
            {
                try
                {
                    using var _ = _telrarioMiniProfilerSensorProvider.SensorCallbackTimer(context.RuleId, methodHandler);
                    // Leave handlers get the target, arguments and return value as separate
                    // arguments; the context's metadata isn't passed to them.
                    methodHandler.HandleEvent(context.ThisObject, context.ParamArray, context.ReturnObject);
                }
                finally
                {
                    _telrarioMiniProfilerSensorProvider.SinkObserved();
                }
            }
            else
            {
                Logger.Warn("MethodAfter could not be found with id: " + context.RuleId);
            }
        }
    }
}
