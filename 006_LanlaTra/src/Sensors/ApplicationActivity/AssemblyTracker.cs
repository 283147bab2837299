/*
 * Keeps one record per profiler-reported assembly, keyed by assembly id, and tracks which records
 * have already gone out in an app update and when each one's used-class list last changed.
 * OnAssemblyUpdate creates an AssemblyTrackerItem the first time an id is seen, and only when a
 * definition can be built from the profiler data and the app's physical path; it then merges in
 * the reported used classes. MarkAppUpdateSent flags the held items and stamps the send time,
 * which GetRecordsWithClassCountUpdates later uses to pick flagged items whose class lists changed
 * after a given time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.Utilities;
using LanlaTra.Sensors.StaticAnalysis;

namespace LanlaTra.Sensors.ApplicationActivity
{
    //Tracks the records with update statuses so we know what libs have been sent, and what needs to be sent
    public class AssemblyTracker
    {
        private readonly string _appPhysicalPath;

        /// <summary>
        /// Moves only when TryAdd in AddAssembly succeeds, so it holds the time the newest distinct
        /// assembly was added.
        /// </summary>
        public DateTime LastFoundAssemblyTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Stays MinValue until MarkAppUpdateSent runs, so a value above MinValue means at least
        /// one app update has been recorded as sent.
        /// </summary>
        public DateTime TimeLastAppUpdateSent { get; private set; } = DateTime.MinValue;

        //Libraries that are waiting to be sent to TS
        private readonly IConcurrentDictionary<ulong, AssemblyTrackerItem> _itemsByAssemblyId; //not bothering with ConcurrentDictionaryX for this one

        internal AssemblyTracker(IDataStructureFactory dataStructureFactory, string appPhysicalPath)
        {
            _appPhysicalPath = appPhysicalPath;
            _itemsByAssemblyId = dataStructureFactory.BuildConcurrentDictionary<ulong, AssemblyTrackerItem>();
        }

        public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
        {
            // The ContainsKey check and the add are separate steps, so two threads may both build
            // a definition for one id; TryAdd in AddAssembly keeps only the first.
            if (!_itemsByAssemblyId.ContainsKey(assemblyUpdate.Id))
            {
                AddAssembly(assemblyUpdate);
            }

            AssemblyTrackerItem item;
            // The item is looked up again because AddAssembly may add nothing when no definition
            // can be built, and then this update's classes are dropped.
            if (_itemsByAssemblyId.TryGetValue(assemblyUpdate.Id, out item))
            {
                item.SetUsedClasses(assemblyUpdate);
            }
        }

        private void AddAssembly(AssemblyUpdateAssembly assemblyUpdate)
        {

            // A null definition leaves the id unregistered, so a later update with the same id
            // will try to build it again.
            var assemblyDefinition = AssemblyDefinition.CreateFromProfilerAssemblyInfo(assemblyUpdate, _appPhysicalPath);

            if (assemblyDefinition != null)
            {
                var item = new AssemblyTrackerItem(assemblyUpdate.Id, assemblyDefinition);
                // TryAdd fails when another thread already stored this id; the new item is then
                // discarded and the timestamp is left alone.
                if (_itemsByAssemblyId.TryAdd(assemblyUpdate.Id, item))
                {
                    LastFoundAssemblyTime = DateTime.Now;
                }
            }
        }

        public void MarkAppUpdateSent()
        {
            foreach (var kvp in _itemsByAssemblyId)
            {
                if (!kvp.Value.AppUpdateSent)
                {
                    kvp.Value.AppUpdateSent = true;
                }
            }

            // Set after the items are flagged; later calls pass this time as the cut-off for
            // class-count changes.
            this.TimeLastAppUpdateSent = DateTime.Now;
        }

        public List<LibraryDTM> GetAppUpdateRecords()
        {
            List<LibraryDTM> records = new List<LibraryDTM>();
            // Includes every tracked item, whether or not it has already been flagged as sent.
            foreach (var item in _itemsByAssemblyId.Values)
            {
                records.Add(item.AppUpdateLibraryRecord);
            }
            return records; 
        }

        public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate)
        {
            // The comparison is strict: if the send time is 10:00, an item updated at 10:05 is
            // included with its hash and used-class count, while an item last updated at 10:00 or
            // earlier is left out.
            var list = _itemsByAssemblyId.Values
                    .Where(item => item.AppUpdateSent &&
                        item.LastClassCountUpdateTime > fromDate)
                    .Select(item => new ApplicationInventoryLibrary(){Sha1 = item.AppUpdateLibraryRecord.Hash, Count = item.AppUpdateLibraryRecord.UsedClassCount})
                    .ToList();
            return list;
        }

    }

    public class AssemblyTrackerItem
    {
        /// <summary>
        /// The constructor sets this to the creation time, so a new item counts as changed from the
        /// moment it exists.
        /// </summary>
        public DateTime LastClassCountUpdateTime { get; private set; } = DateTime.MinValue;

        public AssemblyTrackerItem(UInt64 assemblyId, AssemblyDefinition assemblyDefinition)
        {
            this.AssemblyId = assemblyId;
            this.AssemblyDefinition = assemblyDefinition;
            this.AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            this.LastClassCountUpdateTime = DateTime.Now;
        }
        public UInt64 AssemblyId { get; set; }

        public AssemblyDefinition AssemblyDefinition { get; private set; }

        public LibraryDTM AppUpdateLibraryRecord { get; private set; }

        public bool AppUpdateSent { get; set; } = false;

        /// <summary>
        /// The timestamp is refreshed even when UsedClasses is empty, so any report for an assembly
        /// makes it count as changed after the last send.
        /// </summary>
        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            foreach(var className in assemblyUpdate.UsedClasses)
            {
                this.AssemblyDefinition.AddUsedClass(className);
            }

            this.LastClassCountUpdateTime = DateTime.Now;
        }
    }
}
