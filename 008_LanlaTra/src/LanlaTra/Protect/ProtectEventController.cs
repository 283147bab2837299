/*
 * Routes protect-mode hook calls from instrumented methods to a handler chosen by rule id.
 * Initialize, when "protect.enable" is on, registers four callbacks through the delegate helper
 * and builds two tables keyed by rule ActionId, one for before-events and one for after-events. At
 * run time the before and after callbacks return early for an ignored application, an event
 * already in progress, an event the manager ignores, or an uninitialized controller. Otherwise
 * they run the matching handler inside a protect scope and a propagator scope.
 * AttackBlockedException reaches the hooked method's caller, and other exceptions are logged and
 * swallowed.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Assess;
using LanlaTra.DiagnosticTimings;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Protect;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Startup;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace LanlaTra.Protect
{
	/// <summary>
	/// Contains logic to handle <see cref="ProtectEventDelegate"/> and <see cref="ProtectAfterEventDelegate"/>.
	/// Calls the correct event handler for the current method, identified by ruleId
	/// </summary>
	public class ProtectEventController : ISensorPlugin
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectEventController");

		/// <summary>
		/// Set at the end of Initialize even when protect is disabled, so the guards pass but the
		/// handler tables are empty.
		/// </summary>
		private bool _initialized;

		private readonly IProtectManager _protectManager;
		private readonly DalteNo.Configurations.IConfiguration _sensorConfig;
		private readonly SensorsInitState _sensorInitState;
		private readonly IDelegateHelper _delegateHelper;
		private readonly LanlaTra.Startup.IPolicyProvider _policyProvider;
		private readonly LanlaTra.Assess.IPropagatorScope _propagatorScope;
		private readonly LanlaTra.Model.Http.IRequestContext _requestContext;
		private readonly LanlaTra.DiagnosticTimings.ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
		private readonly IProtectHookBuilder[] _hookBuilders;
		/// <summary>
		/// Filled only from rules whose HookAfter is false, keyed by ActionId.
		/// </summary>
		private readonly Dictionary<string, MethodEventHandlers.IMethodEnter> _methodEnterHandlers = new Dictionary<string, MethodEventHandlers.IMethodEnter>();
		/// <summary>
		/// Filled only from rules whose HookAfter is true, keyed by ActionId.
		/// </summary>
		private readonly Dictionary<string, MethodEventHandlers.IProtectAfterEventHandler> _methodLeaveHandlers = new Dictionary<string, MethodEventHandlers.IProtectAfterEventHandler>();

		public ProtectEventController(
			DalteNo.Configurations.IConfiguration config,
			SensorsInitState sensorInitState,
			IProtectManager protectManager,
			IProtectHookBuilder[] hookBuilders,
			IDelegateHelper delegateHelper,
			IPolicyProvider policyProvider,
			IPropagatorScope propagatorScope,
			IRequestContext requestContext,
			ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
		{
			_sensorConfig = config;
			_sensorInitState = sensorInitState;
			_protectManager = protectManager;
			_hookBuilders = hookBuilders;
			_delegateHelper = delegateHelper;
			_policyProvider = policyProvider;
			_propagatorScope = propagatorScope;
			_requestContext = requestContext;
			_telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
		}

		public void Initialize()
		{
			if (_sensorConfig.GetBoolValue("protect.enable"))
			{
				SetContainerDelegates();

				foreach (ProtectHookMethodRule rule in _policyProvider.GetPolicy().ProtectRules.OfType<ProtectHookMethodRule>())
				{
					if (rule.HookAfter)
					{
						// Select is lazy, so builders are asked in array order and the first
						// non-null handler wins. DoNothingLeave keeps the id in the table, so
						// MethodLeave runs a handler instead of logging a missing id.
						IProtectAfterEventHandler leaveEventHandler = _hookBuilders.Select(h => h.GetMethodLeaveHandlerForRule(rule)).FirstOrDefault(h => h != null)
							?? new DoNothingLeave();

						// Add throws ArgumentException on a duplicate ActionId, which ends
						// Initialize before _initialized is set.
						_methodLeaveHandlers.Add(rule.ActionId, leaveEventHandler);
					}
					else
					{
						IMethodEnter enterEventHandler = _hookBuilders.Select(h => h.GetMethodEnterHandlerForRule(rule)).FirstOrDefault(h => h != null)
							?? new DoNothingEnter();

						_methodEnterHandlers.Add(rule.ActionId, enterEventHandler);
					}
				}
			}

			_initialized = true;
		}

		/// <summary>
		/// Failures are logged and not rethrown, so Initialize still builds the handler tables when
		/// the callbacks could not be wired.
		/// </summary>
		private void SetContainerDelegates()
		{
			try
			{
				_delegateHelper.CreateAndPopulateGetBoolDelegate(
					"TryEnterProtectScopeDelegate",
					new GetBoolDelegate(TryEnterProtectScope_Callback));

				_delegateHelper.CreateAndPopulateVoidDelegate(
					"LeaveProtectScopeDelegate",
					new VoidDelegate(LeaveProtectScope_Callback));

				_delegateHelper.CreateAndPopulateDataFlowDelegate(
					"ProtectEventDelegate",
					new DataFlowDelegate(ProtectDelegate_Callback),
					true);

				_delegateHelper.CreateAndPopulateDataFlowDelegate(
					"ProtectAfterEventDelegate",
					new DataFlowDelegate(ProtectAfterDelegate_Callback),
					true);
			}
			catch (InvalidCastException e)
			{
				Logger.Error(e, "Could not set ProtectEventController delegate fields. Protect mode will not work.");
			}
			catch (DelegateHelperException e)
			{
				Logger.Error(e, "Could not set ProtectEventController delegate fields. Protect mode will not work.");
			}
		}

		/// <summary>
		/// Returns true only when the request should be analyzed and no protect event is marked
		/// active. On true it sets the mark, which the caller is expected to clear through
		/// LeaveProtectScope_Callback. For example, a first call returns true and a nested second
		/// call returns false.
		/// </summary>
		private bool TryEnterProtectScope_Callback()
		{
			bool isRequestRelevant = _requestContext.ShouldRequestBeAnalyzed;
			if (!isRequestRelevant)
			{
				_telrarioMiniProfilerSensorProvider.TryEnterProtectScopeCallback(false);
				return false;
			}

			// The nested case returns false without notifying the profiler provider, unlike the
			// irrelevant-request case.
			bool isNotAlreadyInsideEvent = !ProtectScopeHelper.IsInsideProtectEvent;
			if (isNotAlreadyInsideEvent)
			{
				_telrarioMiniProfilerSensorProvider.TryEnterProtectScopeCallback(true);
				ProtectScopeHelper.SetIsInsideProtectEvent(true);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Clears the mark unconditionally, whether or not the matching enter call returned true.
		/// </summary>
		private void LeaveProtectScope_Callback()
		{
			_telrarioMiniProfilerSensorProvider.LeaveProtectScopeCallback();
			ProtectScopeHelper.SetIsInsideProtectEvent(false);
		}

		private void ProtectDelegate_Callback(
			string ruleId,
			object returnObject,
			object thisObject,
			object[] paramArray,
			object metadata)
		{
			// The IsInsideProtectEvent check stops a hook fired from inside handler code from
			// starting a second event.
			if (_sensorInitState.ShouldIgnoreApplication || ProtectScopeHelper.IsInsideProtectEvent || _protectManager.ShouldIgnoreEvent() || _initialized == false)
				return;

			var context = new DataFlowContext(
				ruleId,
				returnObject,
				thisObject,
				paramArray,
				metadata);

			using (new ProtectScopeHelper())
			{
				using (new ScopeHelper(_propagatorScope))
				{
					try
					{
						// The context is passed by ref so an enter handler can change it in place.
						MethodEnter(ref context);
					}
					catch (AttackBlockedException)
					{
						// Rethrown so a blocked attack stops the hooked method. All other failures
						// are logged, so a sensor fault does not surface in the application.
						throw;
					}
					catch (Exception e)
					{
						Logger.Error(e, "Unhandled exception during ProtectDelegate_Callback.");
					}
				}
			}
		}

		private void ProtectAfterDelegate_Callback(
			string ruleId,
			object returnObject,
			object thisObject,
			object[] paramArray,
			object metadata)
		{
			// These are the same guards as the before-event callback.
			if (_sensorInitState.ShouldIgnoreApplication || ProtectScopeHelper.IsInsideProtectEvent || _protectManager.ShouldIgnoreEvent() || _initialized == false)
				return;

			var context = new DataFlowContext(
				ruleId,
				returnObject,
				thisObject,
				paramArray,
				metadata);

			using (new ProtectScopeHelper())
			{
				using (new ScopeHelper(_propagatorScope))
				{
					try
					{
						MethodLeave(ref context);
					}
					catch (AttackBlockedException)
					{
						throw;
					}
					catch (Exception e)
					{
						Logger.Error(e, "Unhandled error in ProtectAfterDelegate_Callback.");
					}
				}
			}
		}

		private void MethodEnter(ref DataFlowContext context)
		{
			if (!_initialized)
				return;

			// An id registered only as an after-rule is not in this table, so a before-event for
			// it ends with a warning here.
			if (!_methodEnterHandlers.TryGetValue(context.RuleId, out var enterHandler))
			{
				Logger.Warn($"MethodEnter could not be found with id: {context.RuleId}");
				return;
			}

			// Times the handler call under the rule id, and the timer ends when the using block is
			// disposed.
			using (_telrarioMiniProfilerSensorProvider.SensorCallbackTimer(context.RuleId, enterHandler))
			{
				enterHandler.Enter(ref context);
			}
		}

		private void MethodLeave(ref DataFlowContext context)
		{
			if (!_initialized)
				return;

			if (!_methodLeaveHandlers.TryGetValue(context.RuleId, out var leaveHandler))
			{
				Logger.Warn($"MethodAfter could not be found with id: {context.RuleId}");
				return;
			}

			using (_telrarioMiniProfilerSensorProvider.SensorCallbackTimer(context.RuleId, leaveHandler))
			{
				// After-handlers receive the target, arguments and return value separately rather
				// than the context by ref.
				leaveHandler.HandleEvent(context.ThisObject, context.ParamArray, context.ReturnObject);
			}
		}
	}
}
