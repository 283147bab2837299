using DalteNo.TeamServerMessages.AppUpdate;
using System;

namespace LanlaTra.ApplicationActivity
{
    public class AssemblyTrackerItem
    {

        /// <summary>
        /// Both timestamps start at construction time, so a new item reads as just counted and just
        /// observed until SetUsedClasses runs.
        /// </summary>
        public AssemblyTrackerItem(ulong assemblyId, AssemblyDefinition assemblyDefinition)
        {
            AssemblyId = assemblyId;
            AssemblyDefinition = assemblyDefinition;
            // The library record is built once from the definition and never replaced, because the
            // property has no setter.
            AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            LastClassCountUpdateTime = DateTime.Now;
            LastClassUsageObservationTime = DateTime.Now;
        }
        /// <summary>
        /// Id of this assembly
        /// </summary>
        public ulong AssemblyId { get; set; }

        /// <summary>
        /// Assembly that this TrackerItem is tied to
        /// </summary>
        public AssemblyDefinition AssemblyDefinition { get; }

        /// <summary>
        /// Library sent in app updates
        /// </summary>
        public LibraryDTM AppUpdateLibraryRecord { get; }

        /// <summary>
        /// Last time we updated the class count
        /// </summary>
        public DateTime LastClassCountUpdateTime { get; private set; }

        /// <summary>
        /// Last time TS observed usage
        /// </summary>
        public DateTime LastClassUsageObservationTime { get; private set; }

        /// <summary>
        /// Has an app update been sent containing this library
        /// </summary>
        public bool AppUpdateSent { get; set; }

        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            // Used classes go to the shared definition, not to this item; the record built from it
            // is not rebuilt here.
            AssemblyDefinition.AddUsedClasses(assemblyUpdate.UsedClasses);

            // Both times take separate DateTime.Now readings and may differ slightly.
            LastClassCountUpdateTime = DateTime.Now;
            LastClassUsageObservationTime = DateTime.Now;
        }
    }
}
