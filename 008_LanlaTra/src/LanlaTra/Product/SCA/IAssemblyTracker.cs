using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.SCA
{
    /// <summary>
    /// Tracks loaded library assemblies and what has already been reported in app updates.
    /// </summary>
    public interface IAssemblyTracker
    {
        /// <summary>
        /// This is the last time an assembly we track was loaded by the app domain.
        /// </summary>
        DateTime LastFoundAssemblyTime { get; set; }

        /// <summary>
        /// The last app update send time. This property is thread-safe. 
        /// </summary>
        DateTime TimeLastAppUpdateSent { get; }

        /// <summary>
        /// Library records to include in the next app update.
        /// </summary>
        List<LibraryDTM> GetAppUpdateRecords();
        /// <summary>
        /// Library usage observed since fromDate.
        /// </summary>
        List<LibraryUsageObservationDTM> GetLibraryUsageObservations(DateTime fromDate);

        /// <summary>
        /// Should be used once the app update we generated with these assemblies has been successfully sent.
        /// </summary>
        void MarkAppUpdateSent(DateTime appUpdatedGeneratedOn);

        /// <summary>
        /// Records one assembly load or change reported to the tracker.
        /// </summary>
        void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate);
    }
}
