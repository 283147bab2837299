/*
 * Records each distinct application build context and raises ApplicationStarted once per context,
 * the first time that context is reported. OnApplicationStarted uses the concurrent dictionary's
 * TryAdd as a once-only gate and then invokes the subscribers. A subscriber that throws is logged
 * as a warning instead of letting the exception escape. GetBuildContexts returns a copied list of
 * the recorded contexts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo.Logs;
using NLog;

namespace JalveMex.Framework
{
    public class GlobalApplicationBuildContext : IGlobalApplicationBuildContext
    {
        private static readonly ILogger Logger =
            NLogManager.CreateLogger(nameof(GlobalApplicationBuildContext));

        private readonly ConcurrentDictionary<IApplicationBuildContext, bool>
            _buildContexts =
                new ConcurrentDictionary<IApplicationBuildContext, bool>();

        public event EventHandler<ApplicationContextEventArgs>
            ApplicationStarted;

        public virtual void OnApplicationStarted(
            IApplicationBuildContext buildContext)
        {
            // TryAdd fails for a context already recorded, as judged by the key's equality, so
            // repeated or concurrent reports of the same context run the handlers once.
            if (_buildContexts.TryAdd(buildContext, true))
            {
                ExecuteApplicationStartedHandlers(buildContext);
            }
        }

        private void ExecuteApplicationStartedHandlers(
            IApplicationBuildContext buildContext)
        {
            var stopwatch = Stopwatch.StartNew();

            try
            {
                Logger.Debug(
                    "Executing application started tasks.");
                // If one subscriber throws, delegate invocation stops there, so later subscribers
                // in the invocation list do not run for that context; the elapsed time is still
                // logged afterwards.
                ApplicationStarted?.Invoke(
                    this,
                    new ApplicationContextEventArgs(buildContext));
            }
            catch (Exception e)
            {
                Logger.Warn(
                    e,
                    "Failed to execute application started tasks, a subscriber faulted.");
            }

            Logger.Debug(
                () =>
                    $"Application started subscribers executed in {stopwatch.ElapsedMilliseconds}ms.");
        }

        public IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts()
        {
            return _buildContexts.Keys.ToList();
        }
    }
}
