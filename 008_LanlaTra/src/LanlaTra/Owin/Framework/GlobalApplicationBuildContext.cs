using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Owin.Framework
{
    /// <summary>
    /// Holds every <see cref="IApplicationBuildContext"/> reported as built and raises
    /// <see cref="ApplicationBuilt"/> for each report.
    /// </summary>
    public class GlobalApplicationBuildContext : IGlobalApplicationBuildContext
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GlobalApplicationBuildContext));

        private readonly ConcurrentDictionary<IApplicationBuildContext, bool> _buildContexts =
            new ConcurrentDictionary<IApplicationBuildContext, bool>();

        public event ApplicationBuiltHandler ApplicationBuilt;

        public void OnApplicationBuilt(IApplicationBuildContext buildContext)
        {
            _buildContexts[buildContext] = true;

            try
            {
                ApplicationBuilt?.Invoke(this, new ApplicationBuiltEventArgs { BuildContext = buildContext });
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to execute application built tasks, a subscriber faulted.");
            }
        }

        public IReadOnlyCollection<IApplicationBuildContext> GetBuildContexts()
        {
            return _buildContexts.Keys.ToList();
        }
    }
}
