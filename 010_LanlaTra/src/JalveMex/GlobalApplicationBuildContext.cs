/*
 * Runs the FirstApplicationRequest subscribers once for each distinct build context.
 * OnApplicationRequest records every context in a concurrent dictionary, and only the call that
 * first adds a context raises the event. Subscriber exceptions are logged as warnings instead of
 * propagating, and the elapsed time is logged either way.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo.Logs;
using NLog;

namespace JalveMex
{
	public class GlobalApplicationBuildContext : IGlobalApplicationBuildContext
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("GlobalApplicationBuildContext");

		public event EventHandler<ApplicationContextEventArgs> FirstApplicationRequest;
		private readonly ConcurrentDictionary<IApplicationBuildContext, bool> _buildContexts = new ConcurrentDictionary<IApplicationBuildContext, bool>();

		public virtual void OnApplicationRequest(IApplicationBuildContext buildContext)
		{
			// TryAdd is atomic, so concurrent requests with the same context raise the event only
			// once, and later calls for that context do nothing.
			if (_buildContexts.TryAdd(buildContext, true))
			{
				ExecuteFirstApplicationRequestHandlers(buildContext);
			}
		}
		
		private void ExecuteFirstApplicationRequestHandlers(IApplicationBuildContext buildContext)
		{
			var stopWatch = Stopwatch.StartNew();

			try
			{
				Logger.Debug("Executing first application request tasks.");
				FirstApplicationRequest?.Invoke(this, new ApplicationContextEventArgs(buildContext));
			}
			catch (Exception e)
			{
				// A throwing subscriber ends the multicast invocation, so any subscribers after it
				// do not run for this context.
				Logger.Warn(e, "Failed to execute first request tasks, a subscriber faulted.");
			}
		
			Logger.Debug(() => $"First request subscribers executed in {stopWatch.ElapsedMilliseconds}ms.");
		}
		
		public IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts()
		{
			return _buildContexts.Keys.ToList();
		}
	}
}
