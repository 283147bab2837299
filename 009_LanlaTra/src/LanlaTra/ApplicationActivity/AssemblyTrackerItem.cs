using DalteNo.TeamServerMessages.AppUpdate;
using System;
namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Tracks the following things
    /// -The assembly ID
    /// -The LibraryDTM
    /// -The last time used classes were last updated
    /// </summary>
    public class AssemblyTrackerItem
    {
        private ulong _assemblyId;
        // This is the DalteNo.TeamServerMessages.AppUpdate.AssemblyDefinition
        // - Contains the package/filename
        // - Contains the sha1 hash
        private readonly AssemblyDefinition _assemblyDefinition;
        // This contains the information we track about the library.
        // - The sha1 hash
        // - All of the package names
        // - The class hash
        // - The most recent filename
        private readonly LibraryDTM _appUpdateLibraryRecord;
        private DateTime _lastClassCountUpdateTime;
        /// <summary>
        /// Stays false until a caller sets it; nothing in this class resets it.
        /// </summary>
        private bool _appUpdateSent;

        /// <summary>
        /// Starts the class-count clock at creation, so an assembly that never reports used classes
        /// still has a time to compare against.
        /// </summary>
        public AssemblyTrackerItem(ulong assemblyId, AssemblyDefinition assemblyDefinition)
        {
            AssemblyId = assemblyId;
            _assemblyDefinition = assemblyDefinition;
            // The library record is built once from the definition given here; replacing
            // AssemblyDefinition later would not rebuild it.
            _appUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            LastClassCountUpdateTime = DateTime.Now;
        }


        /// <summary>
        /// The AssemblyID provided on the AssemblyUpdateDTO from the profiler
        /// </summary>
        public ulong AssemblyId
        {
            get => _assemblyId;
            set => _assemblyId = value;
        }
        /// <summary>
        /// This is the DalteNo.TeamServerMessages.AppUpdate.AssemblyDefinition
        /// - Contains the package/filename
        /// - Contains the sha1 hash
        /// </summary>
        public AssemblyDefinition AssemblyDefinition => _assemblyDefinition;
        /// <summary>
        /// This contains the information we track about the library.
        /// - The sha1 hash
        /// - All of the package names
        /// - The class hash
        /// - The most recent filename
        /// </summary>
        public LibraryDTM AppUpdateLibraryRecord => _appUpdateLibraryRecord;
        /// <summary>
        /// The last time we received any used classes
        /// </summary>
        public DateTime LastClassCountUpdateTime
        {
            get => _lastClassCountUpdateTime;
            private set => _lastClassCountUpdateTime = value;
        }
        /// <summary>
        /// Indicates whether or not an AppUpdate DTM has been sent for this assembly.
        /// </summary>
        public bool AppUpdateSent { get => _appUpdateSent; set => _appUpdateSent = value; }

        // Used when the profiler sends any used classes.  
        // We want to merge them with what we already know about an assembly.
        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            // Used classes are merged into the shared definition, not replaced, so repeated
            // updates only add to what is already known.
            AssemblyDefinition.AddUsedClasses(assemblyUpdate.UsedClasses);
            // Stamped after the merge, so the time always reflects the latest update that reached
            // the definition.
            LastClassCountUpdateTime = DateTime.Now;
        }
    }
}
