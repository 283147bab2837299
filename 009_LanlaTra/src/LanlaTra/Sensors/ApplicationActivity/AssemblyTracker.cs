/*
 * Tracks assemblies reported by profiler updates, keyed by id, and records which have been
 * included in a sent app update. OnAssemblyUpdate adds an item on first sight, provided
 * AssemblyDefinition can build a definition, then passes the update to that item's class-usage
 * data. MarkAppUpdateSent flags all current items and timestamps the send.
 * GetRecordsWithClassCountUpdates later returns only flagged items whose class count changed after
 * a given time.
 */
using DalteNo;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Sensors.ApplicationActivity
{
    public class AssemblyTracker
    {
        private readonly string _appPhysicalPath;
        private readonly IConcurrentDictionary<ulong, AssemblyTrackerItem> _assemblies;

        /// <summary>
        /// Set to DateTime.Now each time a new assembly is added successfully; stays MinValue until
        /// then.
        /// </summary>
        public DateTime LastFoundAssemblyTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Stays MinValue until the first MarkAppUpdateSent, which is how callers tell whether any
        /// update has been sent.
        /// </summary>
        public DateTime TimeLastAppUpdateSent { get; private set; } = DateTime.MinValue;

        internal AssemblyTracker(IDataStructureFactory fact, string appPhysicalPath)
        {
            _appPhysicalPath = appPhysicalPath;
            _assemblies = fact.BuildConcurrentDictionary<ulong, AssemblyTrackerItem>();
        }

        public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
        {
            // If no definition can be built, nothing is added and the lookup below finds nothing,
            // so the update is ignored.
            if (!_assemblies.ContainsKey(assemblyUpdate.Id))
            {
                TrackAssembly(assemblyUpdate);
            }

            //we see the flag to update the count here and set it on the item
            if (_assemblies.TryGetValue(assemblyUpdate.Id, out var aasmItem))
            {
                aasmItem.SetUsedClasses(assemblyUpdate);
            }
        }

        private void TrackAssembly(AssemblyUpdateAssembly profAssemblyInfo)
        {
            var assemblyDef = AssemblyDefinition.CreateFromProfilerAssemblyInfo(profAssemblyInfo, _appPhysicalPath);

            if (assemblyDef != null)
            {
                var trackedAssm = new AssemblyTrackerItem(profAssemblyInfo.Id, assemblyDef);
                // TryAdd fails when the same id was added concurrently; the existing item is kept
                // and the timestamp is not moved.
                if (_assemblies.TryAdd(profAssemblyInfo.Id, trackedAssm))
                {
                    LastFoundAssemblyTime = DateTime.Now;
                }
            }
        }

        public void MarkAppUpdateSent()
        {
            var assemblyTrackerRef = _assemblies;
            foreach (var item in assemblyTrackerRef)
            {
                bool found = item.Value.AppUpdateSent;
                if (!found)
                {
                    // Every item present, including ones added since the last send, becomes
                    // eligible for class-count reporting.
                    item.Value.AppUpdateSent = true;
                }
            }
            TimeLastAppUpdateSent = DateTime.Now;
        }

        public List<LibraryDTM> GetAppUpdateRecords()
        {
            var alist = new List<LibraryDTM>();
            var items = _assemblies.Values;
            foreach (var item in items)
            {
                // One record per tracked assembly, whether or not it has been sent.
                alist.Add(item.AppUpdateLibraryRecord);
            }
            return alist;
        }

        public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate)
        {
            // Only items already flagged as sent whose class counts changed after fromDate are
            // returned, each as hash plus used class count.
            return _assemblies.Values.Where(item => item.AppUpdateSent && item.LastClassCountUpdateTime > fromDate)
                .Select(item => new ApplicationInventoryLibrary { Sha1 = item.AppUpdateLibraryRecord.Hash, Count = item.AppUpdateLibraryRecord.UsedClassCount }).ToList();
        }
    }
}
