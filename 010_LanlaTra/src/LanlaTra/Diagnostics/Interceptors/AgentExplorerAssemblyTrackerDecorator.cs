/*
 * Wraps another IAssemblyTracker and passes every property and method straight through to it. It
 * also reports each assembly update to the Composition part of AgentExplorerStatistics. That
 * report runs in a finally block, so a library is recorded even if the inner tracker throws, and
 * the exception then continues to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.SCA;

namespace LanlaTra.Diagnostics.Interceptors
{
    public class AgentExplorerAssemblyTrackerDecorator : IAssemblyTracker
    {
        private readonly IAssemblyTracker _inner;
        private readonly AgentExplorerStatistics _statistics;

        public DateTime LastFoundAssemblyTime
        {
            get => _inner.LastFoundAssemblyTime;
            // The setter writes through, so the inner tracker remains the only holder of this
            // time.
            set => _inner.LastFoundAssemblyTime = value;
        }

        public DateTime TimeLastAppUpdateSent => _inner.TimeLastAppUpdateSent;

        public AgentExplorerAssemblyTrackerDecorator(IAssemblyTracker inner, AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        public List<LibraryDTM> GetAppUpdateRecords()
        {
            return _inner.GetAppUpdateRecords();
        }

        public List<LibraryUsageObservationDTM> GetLibraryUsageObservations(DateTime fromDate)
        {
            return _inner.GetLibraryUsageObservations(fromDate);
        }

        public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate)
        {
            return _inner.GetRecordsWithClassCountUpdates(fromDate);
        }

        public void MarkAppUpdateSent()
        {
            _inner.MarkAppUpdateSent();
        }

        public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
        {
            try
            {
                _inner.OnAssemblyUpdate(assemblyUpdate);
            }
            finally
            {
                // Null module entries are skipped before their paths are taken. The Where/Select
                // query is lazy, so it runs only when LibraryObserved enumerates it, and it runs
                // again on each further enumeration.
                _statistics.Composition.LibraryObserved(
                    id: assemblyUpdate.Id,
                    friendlyName: assemblyUpdate.Name,
                    version: assemblyUpdate.Version,
                    usedClasses: assemblyUpdate.UsedClasses,
                    totalClasses: assemblyUpdate.TotalClasses,
                    modulePaths: assemblyUpdate.Modules.Where(x => x != null).Select(x => x.Path)
                );
            }
        }
    }
}
