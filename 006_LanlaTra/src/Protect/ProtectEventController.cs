/*
 * Receives protect events from hooked methods through two delegates and passes each one to the
 * handler for its rule. When protect is enabled, Initialize registers the callbacks and then
 * builds one enter or leave handler per policy rule, asking each hook builder in turn. The
 * callbacks filter out some events, open a ProtectScopeHelper scope and index into the handler
 * lists by the event's RuleId. Only AttackBlockedException escapes a callback; other errors are
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Protect.MethodEventHandlers;

namespace LanlaTra.Protect
{
	public class ProtectEventController : ISensorPlugin
	{
		private bool _initialized;
		private readonly List<IMethodEnter> _methodEnterHandlers = new List<IMethodEnter>();
		private readonly List<IProtectAfterEventHandler> _methodLeaveHandlers = new List<IProtectAfterEventHandler>();
		private readonly IProtectManager _protectManager;
		private readonly IConfiguration _sensorConfig;
		private readonly SensorsInitState _sensorInitState;
		private readonly IProtectHookBuilder[] _hookBuilders;
		private readonly IDelegateHelper _delegateHelper;

		public ProtectEventController(IConfiguration config,
			SensorsInitState sensorInitState,
			IProtectManager protectManager,
			IProtectHookBuilder[] hookBuilders,
			IDelegateHelper delegateHelper)
		{
			_sensorConfig = config;
			_sensorInitState = sensorInitState;
			_protectManager = protectManager;
			_hookBuilders = hookBuilders;
			_delegateHelper = delegateHelper;
		}

		/// <summary>
		/// With protect disabled, the delegates are not registered and both lists stay empty, yet
		/// the instance is still marked initialized.
		/// </summary>
		public void Initialize()
		{
			if (_sensorConfig.GetBoolValue("protect.enable"))
			{
				this.SetContainerDelegates();

				var rules = PolicyParser.CreateProtectRulesFromPolicy(_sensorInitState.ConfigAndPolicy.Policy);
				foreach (ProtectRule rule in rules)
				{
					// Enter and leave rules go to separate lists, so a rule's index is its
					// position among rules of the same kind; for example, policy rules A (enter),
					// B (after) and C (enter) give enter indexes 0 and 1 and leave index 0.
					if (rule.HookAfter)
					{
						var handler = _hookBuilders.Select(h => h.GetMethodLeaveHandlerForRule(rule)).FirstOrDefault(h => h != null)
							?? new DoNothingLeave();

						_methodLeaveHandlers.Add(handler);
					}
					else
					{
						var handler = _hookBuilders.Select(h => h.GetMethodEnterHandlerForRule(rule)).FirstOrDefault(h => h != null)
							?? new DoNothingEnter();

						_methodEnterHandlers.Add(handler);
					}
				}
			}
			// Set only after the lists are filled; MethodEnter and MethodLeave return early until
			// then, since the delegates are registered before the loop.
			_initialized = true;
		}

		private void SetContainerDelegates()
		{
			try
			{
				_delegateHelper.CreateAndPopulateInstanceObjectDelegate("ProtectEventDelegate", new Action<object>(this.ProtectDelegate_Callback), true);
				_delegateHelper.CreateAndPopulateInstanceObjectDelegate("ProtectAfterEventDelegate", new Action<object>(this.ProtectAfterDelegate_Callback), true);
			}
			catch (InvalidCastException ex)
			{
				Logging.LogError($"Could not set {nameof(ProtectEventController)} delegate fields.  Protect mode will not work. Error: {ex}");
			}
			catch (DelegateHelperException ex)
			{
				Logging.LogError($"Could not set {nameof(ProtectEventController)} delegate fields.  Protect mode will not work. Error: {ex}");
			}
		}

		public void ProtectDelegate_Callback(object state)
		{
			if (state == null)
			{
				return;
			}

			if (_sensorInitState.ShouldIgnoreApplication)
			{
				return;
			}

			// Skips events raised while a ProtectScopeHelper scope is already open, such as those
			// caused by work done inside the scope below.
			if (ProtectScopeHelper.IsInsideProtectEvent)
			{
				return;
			}

			if (_protectManager.ShouldIgnoreEvent())
			{
				return;
			}

			var context = new DataFlowContext(state);

			using (new ProtectScopeHelper())
			{
				try
				{
					MethodEnter(ref context);
				}
				catch (AttackBlockedException)
				{
					// Rethrown so that a block reaches the hooked call; any other exception is
					// logged and dropped, so handler faults do not surface there.
					throw;
				}
				catch (Exception e)
				{
					Logging.LogError($"Unhandled exception during RaspEvent. Error:{e}.");
				}
			}
		}

		public void ProtectAfterDelegate_Callback(object state)
		{
			if (state == null)
			{
				return;
			}

			if (_sensorInitState.ShouldIgnoreApplication)
			{
				return;
			}

			if (ProtectScopeHelper.IsInsideProtectEvent)
			{
				return;
			}

			if (_protectManager.ShouldIgnoreEvent())
			{
				return;
			}

			var context = new DataFlowContext(state);

			using (new ProtectScopeHelper())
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
					Logging.LogError($"Unhandled error in RaspAfterEvent. Error:{e}.");
				}
			}
		}

		private void MethodEnter(ref DataFlowContext context)
		{
			if (!_initialized)
			{
				return;
			}

			// A RuleId at or beyond the list count, which includes any id when the lists are
			// empty, only logs a warning.
			if (context.RuleId < _methodEnterHandlers.Count)
			{
				_methodEnterHandlers[context.RuleId].Enter(ref context);
			}
			else
			{
				Logging.LogWarning($"MethodEnter with id:{context.RuleId} that is larger than number of handlers:{_methodEnterHandlers.Count}");
			}
		}

		private void MethodLeave(ref DataFlowContext context)
		{
			if (!_initialized)
			{
				return;
			}

			if (context.RuleId < _methodLeaveHandlers.Count)
			{
				_methodLeaveHandlers[context.RuleId].HandleEvent(context.ThisObject, context.ParamArray, context.ReturnObject);
			}
			else
			{
				Logging.LogWarning($"RaspAfterEvent with id:{context.RuleId} that is larger than number of handlers:{_methodLeaveHandlers.Count}");
			}
		}
	}
}
