using System;
using System.Diagnostics;
using DalteNo.Logs;
using NLog;
using ILogger = NLog.ILogger;

namespace JalveMex.RouteCoverage.DelegateEndpoints
{
	public class DelegateEndpointsBuildContext : IDelegateEndpointsBuildContext
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DelegateEndpointsBuildContext));

		private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;

		public event EventHandler<DelegateEndpointsContextEventArgs> DelegateEndpointsBuilt;

		public DelegateEndpointsBuildContext(IGlobalApplicationBuildContext globalApplicationBuildContext)
		{
			_globalApplicationBuildContext = globalApplicationBuildContext;
		}

		/// <summary>
		/// Raises the event once for each initialized build context; a context that is not
		/// initialized yet is skipped and not signaled again by this call.
		/// </summary>
		public void SignalDelegateEndpointsBuilt()
		{
			// No internal state to check, we only have one context per application register
			foreach (IApplicationBuildContext buildContext in _globalApplicationBuildContext.GetBuildContexts())
			{
				// As we perform discovery on FirstApplicationRequest, the application must be initialized
				// Buildcontexts are created before initializing, and do not initialize immediately
				if (!buildContext.IsInitialized)
				{
					continue;
				}

				ExecuteDelegateEndpointsBuiltHandlers(buildContext);
			}
		}

		private void ExecuteDelegateEndpointsBuiltHandlers(IApplicationBuildContext buildContext)
		{
			Stopwatch timer = Stopwatch.StartNew();

			try
			{
				Logger.Debug("Executing delegate endpoints built request tasks.");
				// Subscribers run synchronously on the caller's thread, so their cost is added to
				// the time this method is logged as taking.
				DelegateEndpointsBuilt?.Invoke(this, new DelegateEndpointsContextEventArgs(buildContext));
			}
			catch (Exception e)
			{
				// A faulting subscriber is logged and swallowed so the instrumented caller is not
				// disrupted; any subscribers after it in the invocation list are skipped.
				Logger.Warn(e, "Failed to execute delegate endpoints built tasks, a subscriber faulted.");
			}

			Logger.Debug(() => $"Delegate endpoints built subscribers executed in {timer.ElapsedMilliseconds}ms.");
		}
	}
}
