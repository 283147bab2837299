using DalteNo.TeamServerMessages.AppUpdate;
using System;

namespace LanlaTra.Sensors.ApplicationActivity
{
    /// <summary>
    /// A single Assembly being tracked for usage and LOC
    /// </summary>
    public class AssemblyTrackerItem
    {
        /// <summary>Telrario's generated runtime id for this item</summary>
        public UInt64 AssemblyId { get; set; }

        /// <summary>Definition</summary>
        public AssemblyDefinition AssemblyDefinition { get; private set; }

        /// <summary>A record of what the Jit Assemblies tracker last reported to C~</summary>
        public LibraryDTM AppUpdateLibraryRecord { get; private set; }

        /// <summary>Last time data was updated to keep track of idle</summary>
        public DateTime LastClassCountUpdateTime { get; private set; } = DateTime.MinValue;

        /// <summary>/ true if an app update has been sent for this assembly just discovered</summary>
        public bool AppUpdateSent { get; set; }

        /// <summary>
        /// CTOR
        /// </summary>
        public AssemblyTrackerItem(UInt64 assemblyId, AssemblyDefinition assemblyDefinition)
        {
            this.AssemblyId = assemblyId;
            this.AssemblyDefinition = assemblyDefinition;
            // The library record is built from the same definition once, at construction, so later
            // reports start from this snapshot.
            this.AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);
            LastClassCountUpdateTime = DateTime.Now;
        }

        /// <summary>
        /// Called when the JVM gives us all the used classes for this assembly
        /// </summary>
        public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
        {
            // Each signature is passed to the definition's AddUsedClass, so whether repeats are
            // merged is up to that method; the idle timestamp is refreshed even when the update
            // lists no classes.
            foreach (var sig in assemblyUpdate.UsedClasses)
            {
                this.AssemblyDefinition.AddUsedClass(sig);
            }
            this.LastClassCountUpdateTime = DateTime.Now;
        }
    }
}
