using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppUpdate;
using System.Linq;
using DalteNo.TeamServerMessages;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Tracks loaded assemblies by profiler id so library usage can be reported after an app
    /// update.
    /// </summary>
    public class AssemblyTracker
    {
        /// <summary>
        /// Time the last new assembly was found
        /// </summary>
        public DateTime LastFoundAssemblyTime { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Time the last app update was marked as sent
        /// </summary>
        public DateTime TimeLastAppUpdateSent { get; private set; } = DateTime.MinValue;

        private readonly string _appPhysicalPath;

        /// <summary>
        /// Due to not knowing the framework and how the ProcessStartedInRuntimeCallBack works
        /// occasionally the OnAssemblyLoad event does not get emitted and we cant find the assembly
        /// that was published with app update from, but not sent to team server. For now, use the
        /// the id to keep track by assembly, in the future we may also want to keep track by hash
        /// for dedup purposes.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, AssemblyTrackerItem> _itemsByAssemblyId = new ConcurrentDictionary<ulong, AssemblyTrackerItem>();

        /// <summary>
        /// Internal because only Tracker should construct this
        /// </summary>
        /// <param name="appPhysicalPath"></param>
        internal AssemblyTracker(string appPhysicalPath)
        {
            _appPhysicalPath = appPhysicalPath;
        }

        public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
        {
            // Insert if not there
            if (!_itemsByAssemblyId.ContainsKey(assemblyUpdate.Id))
            {
                AddAssembly(assemblyUpdate);
            }

            // Set used classes if existing
            if (_itemsByAssemblyId.TryGetValue(assemblyUpdate.Id, out AssemblyTrackerItem tracked))
            {
                tracked.SetUsedClasses(assemblyUpdate);
            }

        }

        private void AddAssembly(AssemblyUpdateAssembly assemblyUpdate)
        {
            var committedAssembly = AssemblyDefinition.CreateFromProfilerAssemblyInfo(assemblyUpdate, _appPhysicalPath);
            // No definition means the assembly is not tracked and its used classes are dropped.
            if (committedAssembly is null)
                return;
            var assemblyTrackerItem = new AssemblyTrackerItem(assemblyUpdate.Id, committedAssembly);
            bool added = _itemsByAssemblyId.TryAdd(assemblyUpdate.Id, assemblyTrackerItem);
            if (added)
            {
                // Set only when this thread's insert won, so a duplicate update does not move the
                // time.
                LastFoundAssemblyTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Marks all the items in the list that appupdate is sent until now, this should
        /// be done exactly after appupdate is sent to Team Server
        /// </summary>
        public void MarkAppUpdateSent()
        {
            // Mark appupdate sent for each item
            foreach (var keypair in _itemsByAssemblyId)
            {
                if (keypair.Value.AppUpdateSent)
                {
                    // AppUpdateSent refers if this item is included in app update. Therefore if
                    // it is already sent, we wont change the flag. We use this flag while
                    // sending information about library class usages.
                    continue;
                }

                // If appupdate has not seen this item before, we want to mark that it is sent for appupdate.
                // So that we do not send them redundant appupdate if they are not used.
                keypair.Value.AppUpdateSent = true;
            }

            // Taken after marking, so only class counts updated after this moment show up in
            // inventory.
            TimeLastAppUpdateSent = DateTime.Now;
        }

        public List<LibraryDTM> GetAppUpdateRecords()
        {
            var retList = new List<LibraryDTM>();

            foreach (var item in _itemsByAssemblyId.Values)
            {
                retList.Add(item.AppUpdateLibraryRecord);
            }

            return retList;
        }

        /// <summary>
        /// Only items already in a sent app update and with class use after fromDate are returned;
        /// the comparison is strict.
        /// </summary>
        public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate)
        {
            return _itemsByAssemblyId.Values
                .Where(item => item.AppUpdateSent &&
                item.LastClassCountUpdateTime > fromDate)
                .Select(item => new ApplicationInventoryLibrary
                {
                    Sha1 = item.AppUpdateLibraryRecord.Hash,
                    Count = item.AppUpdateLibraryRecord.UsedClassCount
                })
                .ToList();
        }
    }
}
