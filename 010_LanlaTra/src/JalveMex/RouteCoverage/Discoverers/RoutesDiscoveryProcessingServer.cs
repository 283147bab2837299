using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Utilities;
using JalveMex.RouteCoverage.DelegateEndpoints;
using NLog;
using ILogger = NLog.ILogger;

namespace JalveMex.RouteCoverage.Discoverers
{
	/// <summary>
	/// A background server that registers to run for the lifetime of the NetCore agent and will
	/// wait for application builds to process before invoking route discovery.
	///
	/// It is created on startup and will register for signals at that point. However, it will not query
	/// for application contexts until an application is signaled as built. It will query all available
	/// contexts and invoke the route discoverers with this context at that point.
	/// </summary>
	public class RoutesDiscoveryProcessingServer : IProcessingServer, IDisposable
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(RoutesDiscoveryProcessingServer));

		/// <summary>
		/// Guards the backlog queue, which event handlers fill from whichever thread raises the
		/// signal while the processing loop drains it.
		/// </summary>
		private readonly object _backlogLock;
		/// <summary>
		/// One Set can cover several queued contexts, because each wake drains the whole backlog
		/// rather than a single entry.
		/// </summary>
		private readonly AsyncAutoResetEvent _resetEvent;
		private readonly Queue<IApplicationBuildContext> _applicationBacklog;

		private readonly IReadOnlyList<IRoutesDiscoverer> _discoverers;
		private readonly IGlobalApplicationBuildContext _globalApplicationBuildContext;
		private readonly IDelegateEndpointsBuildContext _delegateEndpointsBuildContext;

		private readonly bool _routeCoverageEnabled;

		public string Name => nameof(RoutesDiscoveryProcessingServer);

		public async Task Process(CancellationToken cancellationToken, ProcessingServerContext processingServerContext)
		{
			// With route coverage off, the server asks to be shut down instead of waiting forever
			// for signals that would never be drained.
			if (!_routeCoverageEnabled)
			{
				processingServerContext.ShutdownProcessingServer();
				return;
			}

			// Cancellation is only observed between passes; a pass that is waiting ends through
			// the token passed to WaitAsync.
			while (!cancellationToken.IsCancellationRequested)
			{
				await ProcessOnce(cancellationToken);
			}
		}

		// We consider processing to be the operation of waiting for an application is ready, then draining the pending contexts and performing
		// route discovery against it.
		public async Task ProcessOnce(CancellationToken cancellationToken)
		{
			IReadOnlyList<IApplicationBuildContext> backlog = await GetBacklog(cancellationToken);

			foreach (IApplicationBuildContext applicationContext in backlog)
			{
				Logger.Trace(() =>
					$"A new application is ready to be processed, invoking {_discoverers.Count} discoverers.");
				// Discoverers run in ascending Order for each context, and a failure in one is
				// logged so the remaining discoverers still run.
				foreach (IRoutesDiscoverer routesDiscoverer in _discoverers.OrderBy(x => x.Order))
				{
					try
					{
						await routesDiscoverer.ProcessApplication(applicationContext, cancellationToken);
					}
					catch (Exception e)
					{
						Logger.Warn(e, "Failed to discover routes, moving on.");
					}
				}

				Logger.Trace("The application has completed discovery.");
			}
		}

		public void Dispose()
		{
			// Handlers are removed so the events no longer hold this instance or queue work after
			// disposal.
			_globalApplicationBuildContext.FirstApplicationRequest -= OnFirstApplicationRequest;

			_delegateEndpointsBuildContext.DelegateEndpointsBuilt -= OnDelegateEndpointsBuilt;
		}

		private void OnFirstApplicationRequest(object sender, ApplicationContextEventArgs args)
		{
			QueueToBacklog(args.BuildContext);
		}

		private void OnDelegateEndpointsBuilt(object sender, DelegateEndpointsContextEventArgs args)
		{
			QueueToBacklog(args.BuildContext);
		}

		private void QueueToBacklog(IApplicationBuildContext context)
		{
			lock (_backlogLock)
			{
				_applicationBacklog.Enqueue(context);
			}

			Logger.Trace("A new application is ready, signaling resume.");
			// Set comes after the enqueue, so a woken loop always finds at least this context in
			// the queue.
			_resetEvent.Set();
		}

		private async Task<IReadOnlyList<IApplicationBuildContext>> GetBacklog(CancellationToken cancellationToken)
		{
			Logger.Trace("Sleeping route discovery until an application is ready.");
			// The wait comes before taking the lock, so producers can keep queueing while the loop
			// sleeps.
			await _resetEvent.WaitAsync(cancellationToken);

			Logger.Trace("A signal was received, waking up.");
			lock (_backlogLock)
			{
				List<IApplicationBuildContext> backlog = new List<IApplicationBuildContext>();
				// Drains into a copy under the lock so discovery runs without holding it; a wake
				// with an empty queue returns an empty list and the pass does nothing.
				while (_applicationBacklog.TryDequeue(out IApplicationBuildContext context))
				{
					backlog.Add(context);
				}

				return backlog;
			}
		}
	}
}
