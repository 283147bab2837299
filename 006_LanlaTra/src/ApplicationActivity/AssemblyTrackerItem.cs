/*
 * Ties a profiler assembly id to its AssemblyDefinition and the LibraryDTM built from it. It also
 * timestamps class-usage changes, so AssemblyTracker can pick the libraries updated since the last
 * app update.
 */
using System;
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.ApplicationActivity
{
    public class AssemblyTrackerItem
    {
        public AssemblyTrackerItem(ulong assemblyId, AssemblyDefinition assemblyDefinition)
        {
            AssemblyId = assemblyId;
            AssemblyDefinition = assemblyDefinition;
            AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            LastClassCountUpdateTime = DateTime.Now;
        }

        public ulong AssemblyId { get; set; }
        public AssemblyDefinition AssemblyDefinition { get; }
        public LibraryDTM AppUpdateLibraryRecord { get; }
        public DateTime LastClassCountUpdateTime { get; private set; }
        public bool AppUpdateSent { get; set; }


        /// <summary>
        /// Sets the classesUsedByApp to inventory record, we will mark all
        /// as is used by app and report them.
        /// </summary>
        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            AssemblyDefinition.AddUsedClasses(assemblyUpdate.UsedClasses);
            // The time is refreshed on every call, even one adding no new classes, so the item
            // then qualifies in GetRecordsWithClassCountUpdates for any earlier cutoff.
            LastClassCountUpdateTime = DateTime.Now;
        }

    }
}
