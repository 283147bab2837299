using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect
{
    /// <summary>
    /// Handles the Protect method enter and leave callbacks raised by instrumented code
    /// and routes them to the handler registered for the rule.
    /// </summary>
    public class ProtectEventController : ISensorPlugin
    {
        private readonly List<IMethodEnter> methodEnterHandlers = new List<IMethodEnter>();
        private readonly List<IProtectAfterEventHandler> methodLeaveHandlers = new List<IProtectAfterEventHandler>();
        private bool enabled = false;
        private readonly IProtectManager ProtectManager;
        private readonly IConfiguration configuration;
        private readonly SensorsInitState SensorInitState;
        private readonly IProtectHookBuilder[] HookBuilders;
        private readonly IDelegateHelper DelegateHelper;

        /// <summary>
        /// Builds a controller that will handle Protect events raised by instrumented methods.
        /// </summary>
        /// <param name="config">Configuration data</param>
        /// <param name="sensorInitState">State of all the sensors.</param>
        /// <param name="protectManager">All logic to handle protect events.</param>
        /// <param name="hookBuilders">Instances of whatever hook building we need</param>
        /// <param name="delegateHelper">Provides helper functions for our native interop</param>
        public ProtectEventController(
            IConfiguration config,
            SensorsInitState sensorInitState, 
            IProtectManager protectManager, 
            IProtectHookBuilder[] hookBuilders, 
            IDelegateHelper delegateHelper)
        {
            configuration = config;
            SensorInitState = sensorInitState;
            ProtectManager = protectManager;
            HookBuilders = hookBuilders;
            DelegateHelper = delegateHelper;
        }

        /// <summary>
        /// Initializes the controller, populating the delegate fields for the callbacks
        /// and building a handler for every Protect rule of the policy.
        /// </summary>
        public void Initialize()
        {
            if (!configuration.GetBoolValue("protect.enable"))
            {
                enabled = true;
                return;
            }

            // The delegates are wired before the handler lists exist. Callbacks that fire in
            // between reach MethodEnter or MethodLeave while enabled is still false and return
            // without doing anything.
            ProtectInitialize();

            // Enter and leave rules go into separate lists, each numbered from zero in policy
            // order. With rules [enter, after, enter], the enter handlers sit at 0 and 1 and the
            // leave handler at 0.
            foreach (var rule in PolicyParser.CreateProtectRulesFromPolicy(SensorInitState.ConfigAndPolicy.Policy))
            {
                if (rule.HookAfter)
                {
                    // The first hook builder that returns a handler for the rule wins, so the
                    // order of HookBuilders decides which handler is used when more than one
                    // builder supports the same rule.
                    var protectAfterEventHandler = HookBuilders.Select(element => element.GetMethodLeaveHandlerForRule(rule)).FirstOrDefault(item => item != null);
                    if (protectAfterEventHandler == null)
                    {
                        // A placeholder is still added when no builder knows the rule. The list
                        // index must stay aligned with the rule's position among after-hook rules,
                        // because MethodLeave looks handlers up by RuleId.
                        protectAfterEventHandler = new DoNothingLeave();
                    }
                    methodLeaveHandlers.Add(protectAfterEventHandler);
                }
                else
                {
                    var methodEnter = HookBuilders.Select(element => element.GetMethodEnterHandlerForRule(rule)).FirstOrDefault(item => item != null);
                    if (methodEnter == null)
                    {
                        // A placeholder is still added when no builder knows the rule. The list
                        // index must stay aligned with the rule's position among enter rules,
                        // because MethodEnter looks handlers up by RuleId.
                        methodEnter = new DoNothingEnter();
                    }
                    methodEnterHandlers.Add(methodEnter);
                }
            }
            // This is set only after both lists are complete, so callbacks that arrive during the
            // loop are dropped instead of indexing into a partly filled list.
            enabled = true;
        }

        /// <summary>
        /// Sets the delegate fields that will handle the Protect event callbacks.
        /// </summary>
        private void ProtectInitialize()
        {
            try
            {
                DelegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "ProtectEventDelegate",
                    ProtectDelegate_Callback,
                    true);

                DelegateHelper.CreateAndPopulateInstanceObjectDelegate(
                    "ProtectAfterEventDelegate",
                    ProtectAfterDelegate_Callback,
                    true);
            }
            catch (InvalidCastException cast)
            {
                // A failed cast is logged rather than thrown, so Initialize carries on and builds
                // the handlers even though no callbacks will ever reach them.
                Logging.LogError($"Could not set {nameof(ProtectEventController)} delegate fields.  " +
                    $"Protect mode will not work. Error: {cast}");
            }
            catch (DelegateHelperException dex)
            {
                Logging.LogError($"Could not set {nameof(ProtectEventController)} delegate fields.  " +
                    $"Protect mode will not work. Error: {dex}");
            }
        }

        /// <summary>
        /// Called before an instrumented method runs.
        /// </summary>
        /// <param name="state">Holds data about the event. <see cref="DataFlowContext"/></param>
        public void ProtectDelegate_Callback(object state)
        {
            if (state == null ||
                SensorInitState.ShouldIgnoreApplication ||
                ProtectScopeHelper.IsInsideProtectEvent ||
                ProtectManager.ShouldIgnoreEvent())
            {
                return;
            }
            var context = new DataFlowContext(state);
            // The scope is held for the whole handler call and released by the using block even
            // when the handler throws, so the re-entry flag cannot stay set after a block.
            using (var scopeHelper = new ProtectScopeHelper())
            {
                try
                {
                    MethodEnter(ref context);
                }
                catch (AttackBlockedException)
                {
                    // A blocked attack must reach the instrumented caller to stop the request, so
                    // it is rethrown. Every other exception is only logged, so a handler fault
                    // never breaks the host method.
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.LogError($"Unhandled exception during RaspEvent. Error:{ex}.");
                }
            }
        }

        /// <summary>
        /// Called after an instrumented method has run. Only used by rules that hook after the call.
        /// </summary>
        /// <param name="state">Holds data about the event. <see cref="DataFlowContext"/></param>
        public void ProtectAfterDelegate_Callback(object state)
        {
            // Like the enter callback, this one checks ShouldIgnoreApplication and opens
            // a ProtectScopeHelper scope.
            if (state == null ||
                SensorInitState.ShouldIgnoreApplication ||
                ProtectScopeHelper.IsInsideProtectEvent ||
                ProtectManager.ShouldIgnoreEvent())
            {
                return;
            }

            var context = new DataFlowContext(state);
            using (var scopeHelper = new ProtectScopeHelper())
            {
                try
                {
                    MethodLeave(ref context);
                }
                catch (AttackBlockedException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Logging.LogError($"Unhandled error in RaspAfterEvent. Error:{ex}.");
                }
            }
        }

        /// <summary>
        /// Finds the <see cref="IMethodEnter"/> corresponding to the rule object in the state.
        /// </summary>
        /// <param name="context">Holds data about the event. <see cref="DataFlowContext"/></param>
        private void MethodEnter(ref DataFlowContext context)
        {
            if (!enabled)
            {
                return;
            }
            // RuleId comes from the instrumented state, so it is bounds-checked against the list
            // instead of trusting it. Only the upper bound is checked here.
            if (context.RuleId < methodEnterHandlers.Count)
            {
                methodEnterHandlers[context.RuleId].Enter(ref context);
            }
            else
            {
                Logging.LogWarning($"MethodEnter with id:{context.RuleId} that is larger than number of handlers:{methodEnterHandlers.Count}");
            }
        }

        /// <summary>
        /// Finds the <see cref="IProtectAfterEventHandler"/> corresponding to the rule object in the state.
        /// </summary>
        /// <param name="context">Holds data about the event. <see cref="DataFlowContext"/></param>
        private void MethodLeave(ref DataFlowContext context)
        {
            if (!enabled)
            {
                return;
            }
            // RuleId indexes the leave list, which is numbered separately from the enter list.
            if (context.RuleId < methodLeaveHandlers.Count)
            {
                methodLeaveHandlers[context.RuleId].HandleEvent(context.ThisObject, context.ParamArray, context.ReturnObject);
            }
            else
            {
                Logging.LogWarning($"RaspAfterEvent with id:{context.RuleId} that is larger than number of handlers:{methodLeaveHandlers.Count}");
            }
        }
    }
}
