/*
 * Holds one tracked assembly: its definition, the library record built from it, a flag for whether
 * it went out in an app update, and two timestamps that SetUsedClasses refreshes together on every
 * merge.
 */
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.SCA
{
    public class AssemblyTrackerItem
    {
        public AssemblyTrackerItem(ulong assemblyId, AssemblyDefinition assemblyDefinition)
        {
            AssemblyId = assemblyId;
            AssemblyDefinition = assemblyDefinition;
            AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            // Both times start at construction, so a new item already counts as changed for any
            // fromDate before its creation, such as a first report run from DateTime.MinValue.
            LastClassCountUpdateTime = System.DateTime.Now;
            LastClassUsageObservationTime = System.DateTime.Now;
        }

        public ulong AssemblyId { get; set; }

        public AssemblyDefinition AssemblyDefinition { get; }

        public LibraryDTM AppUpdateLibraryRecord { get; }

        public System.DateTime LastClassCountUpdateTime { get; private set; }

        public System.DateTime LastClassUsageObservationTime { get; private set; }

        public bool AppUpdateSent { get; set; }

        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            AssemblyDefinition.AddUsedClasses(assemblyUpdate.UsedClasses);
            LastClassCountUpdateTime = System.DateTime.Now;
            LastClassUsageObservationTime = System.DateTime.Now;
        }
    }
}
