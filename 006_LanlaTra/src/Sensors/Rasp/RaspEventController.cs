/*
 * Connects hooked-method callbacks to per-rule handlers when protect mode is enabled. Initialize
 * installs two callback delegates through DelegateHelper. It then turns each policy rule into
 * either an enter handler or a leave handler, asking the hook builders in order. At run time each
 * callback wraps its state in a DataFlowContext, whose RuleId picks a handler by position in the
 * matching list. AttackBlockedException passes through to the hooked call, while any other
 * exception is logged and dropped.
 */
using DalteNo.CommonConfig;
using DalteNo.Policy;
using DalteNo.Policy.Rasp;
using DalteNo.Utilities;

using LanlaTra.Plugins;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Sensors.Utilities;

using LanlaTra.Sensors;
using LanlaTra.Sensors.Rasp.MethodEventHandlers;


using ISensorPluginsFinding = LanlaTra.Model.Trace.FindingSensors;
using LanlaTra.DataFlow;

using System.Linq;
using System.Collections.Generic;
using System;

namespace LanlaTra.Sensors.Rasp
{
    public class RaspEventController : ISensorPlugin
    {
        /// <summary>
        /// Set at the end of Initialize, even when protect mode is off. Until then the handler
        /// lookups return without doing anything.
        /// </summary>
        private bool _initialized = false;
        private readonly DalteNo.CommonConfig.Config _sensorConfig;
        private readonly SensorsInitState _sensorInitState;

        private readonly IRaspHookBuilder[] _hookBuilders;

        /// <summary>
        /// Indexed by RuleId. Both lists are filled in policy order, and each holds only the rules
        /// of its own kind.
        /// </summary>
        private readonly List<IMethodEnter> _methodEnterHandlers = new List<IMethodEnter>();
        private readonly List<IRaspAfterEventHandler> _methodLeaveHandlers = new List<IRaspAfterEventHandler>();

        public RaspEventController(Config config, SensorsInitState sensorInitState, IRaspHookBuilder[] hookBuilders)
        {
            _sensorConfig = config;
            _sensorInitState = sensorInitState;
            _hookBuilders = hookBuilders;
        }
        
        public void Initialize()
        {
            if (_sensorConfig.GetBoolValue("protect.enable"))
            {
                SetContainerDelegates();

                // Every rule adds exactly one entry to one list. A rule no builder handles still
                // takes its slot through a do-nothing handler, so later indices stay aligned with
                // policy order.
                foreach(RaspRule rule in PolicyParser.CreateRaspRulesFromPolicy(_sensorInitState.ConfigAndPolicy.Policy))
                {
                    if (rule.RaspHookAfter)
                    {
                        // The first builder that returns a non-null handler wins, so the order of
                        // builders in the array decides priority.
                        var handler = _hookBuilders.Select(
                            h => h.GetMethodLeaveHandlerForRule(rule)).FirstOrDefault(h => h != null) 
                                ?? new DoNothingLeave();

                        _methodLeaveHandlers.Add(handler);
                    }
                    else
                    {
                        var methodHandler = _hookBuilders.Select(
                            h => h.GetMethodEnterHandlerForRule(rule)).FirstOrDefault(h => h != null) ?? new DoNothingEnter();

                        _methodEnterHandlers.Add(methodHandler);
                    }
                }
            }

            _initialized = true;
        }

        /// <summary>
        /// A failure to set the delegates is logged, not thrown. Initialize still builds the
        /// handlers and marks itself initialized.
        /// </summary>
        private void SetContainerDelegates()
        {
            var containerType = DelegateHelper.GetContainerClass();

            try
            {
                DelegateHelper.CreateAndPopulateInstanceDelegate(containerType, "ProtectEventDelegate", ProtectDelegate_Callback, _sensorConfig);
                DelegateHelper.CreateAndPopulateInstanceDelegate(containerType, "ProtectAfterEventDelegate", ProtectAfterDelegate_Callback, _sensorConfig);
            }
            catch (System.InvalidCastException ex)
            {
                Logging.LogError(string.Format("Could not set {0} delegate fields.  Protect mode will not work. Error: {1}", nameof(RaspEventController), ex));
            }
            catch (DelegateHelperException dex)
            {
                Logging.LogError(string.Format("Could not set {0} delegate fields.  Protect mode will not work. Error: {1}", nameof(RaspEventController), dex));
            }
        }

        public void ProcessFinding(ISensorPluginsFinding finding)
        {
        }

        public void ProtectDelegate_Callback(object state)
        {
            // A null state, a missing RaspManager or an ignored application ends the callback
            // quietly.
            if (state == null)
                return;

            var rasp = RaspManager.Instance;
            if (rasp == null || _sensorInitState.ShouldIgnoreApplication)
                return;

            // A handler may call hooked methods itself. This guard keeps such nested events on the
            // same thread from being handled again.
            if (RaspScopeHelper.IsInsideRaspEvent)
                return;

            DataFlowContext context = new DataFlowContext(state);
            // The scope is held for the whole handler call and released in Dispose, even when an
            // exception leaves the block.
            using (var scopeHelper = new RaspScopeHelper())
            {
                try
                {
                    MethodEnter(ref context);
                }
                catch(Plugins.Rasp.AttackBlockedException)
                {
                    // A block must reach the hooked call to stop it, so this exception is the only
                    // one not swallowed.
                    throw; //rethrow
                }
                catch (Exception ex)
                {
                    Logging.LogError(string.Format("Unhandled exception during RaspEvent. Error:{0}.", ex));
                }
            }
        }

        public void ProtectAfterDelegate_Callback(object state)
        {
            if (state == null)
                return;

            DataFlowContext context = new DataFlowContext(state);
            try
            {
                // The leave handler receives the hooked call's object, parameters and return
                // value.
                MethodLeave(ref context);
            }
            catch(Plugins.Rasp.AttackBlockedException)
            {
                throw; //rethrow
            }
            catch (Exception ex)
            {
                Logging.LogError(string.Format("Unhandled error in RaspAfterEvent. Error:{0}.", ex));
            }
        }

        private void MethodEnter(ref DataFlowContext context)
        {
            if (!_initialized || RaspManager.Instance == null)
                return;

            // Example: with three enter rules, RuleId 0 to 2 reach a handler and RuleId 3 only
            // logs a warning.
            if (context.RuleId < _methodEnterHandlers.Count)
            {
                _methodEnterHandlers[context.RuleId].Enter(ref context);
            }
            else
            {
                Logging.LogWarning(string.Format("MethodEnter with id:{0} that is larger than number of handlers:{1}",
                    context.RuleId, _methodEnterHandlers.Count));
            }
        }

        private void MethodLeave(ref DataFlowContext context)
        {
            if (!_initialized || RaspManager.Instance == null)
                return;

            if (context.RuleId < _methodLeaveHandlers.Count)
            {
                // Leave handlers get the pieces of the context rather than the context itself.
                _methodLeaveHandlers[context.RuleId].HandleEvent(context.ThisObject, context.ParamArray, context.ReturnObject);
            }
            else
            {
                Logging.LogWarning(string.Format("RaspAfterEvent with id:{0} that is larger than number of handlers:{1}",
                    context.RuleId, _methodLeaveHandlers.Count));
            }
        }

    }
}
