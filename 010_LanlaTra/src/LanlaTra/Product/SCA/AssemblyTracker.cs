/*
 * Tracks the assemblies reported by updates in a concurrent map keyed by assembly id, creating an
 * item the first time an id yields a definition and merging used classes into it on every update.
 * Readers pull three views: every library record for the app update, class counts for items
 * already marked sent that changed after a date, and used class names for items observed after a
 * date. MarkAppUpdateSent flags the current items, so later class count updates only cover
 * libraries that went out in an earlier app update.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Startup.Platform;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.SCA
{
    public class AssemblyTracker : IAssemblyTracker
    {
        // key: assembly id
        // value: tracker item
        private readonly ConcurrentDictionary<ulong, AssemblyTrackerItem> _itemsByAssemblyId = new ConcurrentDictionary<ulong, AssemblyTrackerItem>();

        private readonly string _appPhysicalPath;

        public System.DateTime LastFoundAssemblyTime { get; set; } = System.DateTime.MinValue;

        public System.DateTime TimeLastAppUpdateSent { get; private set; } = System.DateTime.MinValue;

        public AssemblyTracker(ISensorsEnvironment sensorsEnvironment)
        {
            _appPhysicalPath = sensorsEnvironment.AppInfo.PhysicalPath;
        }

        /// <summary>
        /// When no definition can be built for the id, nothing is stored and the lookup below
        /// fails, so that update's used classes are dropped; the next update with the same id tries
        /// again.
        /// </summary>
        public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
        {
            if (!_itemsByAssemblyId.ContainsKey(assemblyUpdate.Id))
            {
                AddAssembly(assemblyUpdate);
            }

            // If another thread added the same id between the ContainsKey check and TryAdd, this
            // lookup finds that thread's item, so classes still land on the single stored item.
            if (_itemsByAssemblyId.TryGetValue(assemblyUpdate.Id, out var assemblyTrackerItem))
            {
                assemblyTrackerItem.SetUsedClasses(assemblyUpdate);
            }
        }

        private void AddAssembly(AssemblyUpdateAssembly assemblyUpdate)
        {
            var assemblyDefinition =
                AssemblyDefinition.CreateFromProfilerAssemblyInfo(assemblyUpdate, _appPhysicalPath);

            if (assemblyDefinition != null)
            {
                var assemblyTrackerItem = new AssemblyTrackerItem(assemblyUpdate.Id, assemblyDefinition);
                // The time is only bumped by the call that actually inserted, so a racing
                // duplicate does not look like a newly found assembly to the report job.
                if (_itemsByAssemblyId.TryAdd(assemblyUpdate.Id, assemblyTrackerItem))
                {
                    LastFoundAssemblyTime = System.DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Flags the items seen during enumeration; items added after the loop stay unsent even
        /// though TimeLastAppUpdateSent is then set past their creation.
        /// </summary>
        public void MarkAppUpdateSent()
        {
            foreach (var assemblyTrackerItem in _itemsByAssemblyId)
            {
                if (assemblyTrackerItem.Value.AppUpdateSent)
                {
                    continue;
                }

                assemblyTrackerItem.Value.AppUpdateSent = true;
            }

            TimeLastAppUpdateSent = System.DateTime.Now;
        }

        public List<LibraryDTM> GetAppUpdateRecords()
        {
            var records = new List<LibraryDTM>();

            foreach (var tracker in _itemsByAssemblyId.Values)
            {
                records.Add(tracker.AppUpdateLibraryRecord);
            }

            return records;
        }

        public List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(System.DateTime fromDate)
        {
            var records = new List<ApplicationInventoryLibrary>();

            foreach (var tracker in _itemsByAssemblyId.Values)
            {
                // Both conditions are needed: an item never sent in an app update is skipped even
                // if its count changed, and the time check is strict, so an item stamped exactly
                // at fromDate is not reported.
                if (!tracker.AppUpdateSent || tracker.LastClassCountUpdateTime <= fromDate)
                {
                    continue;
                }

                records.Add(new ApplicationInventoryLibrary
                {
                    Sha1 = tracker.AppUpdateLibraryRecord.Hash,
                    Count = tracker.AppUpdateLibraryRecord.UsedClassCount
                });
            }

            return records;
        }

        public List<LibraryUsageObservationDTM> GetLibraryUsageObservations(System.DateTime fromDate)
        {
            var usedClassNames = new List<string>();
            var observations = new List<LibraryUsageObservationDTM>();

            foreach (var tracker in _itemsByAssemblyId.Values)
            {
                // Strict comparison: with fromDate at 10:00:00, an item last observed at 10:00:00
                // is skipped and one at 10:00:01 is included.
                if (tracker.LastClassUsageObservationTime <= fromDate)
                {
                    continue;
                }

                usedClassNames = tracker.AssemblyDefinition.GetUsedClassNames();
                // Items whose used class list is empty produce no observation, even when their
                // time is newer than fromDate.
                if (usedClassNames.Count > 0)
                {
                    observations.Add(
                        new LibraryUsageObservationDTM
                        {
                            Id = tracker.AppUpdateLibraryRecord.Hash,
                            Names = usedClassNames
                        });
                }
            }

            return observations;
        }
    }
}
