using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.SCA
{
    /// <summary>
    /// The AssemblyTracker receives information about the assemblies that
    /// are loaded into the AppDomain every time one or more assembly is loaded.
    /// The AssemblyTracker maintains a list of observations of assemblies that it has seen.
    /// It generates AppUpdate records from the observations.
    /// These are sent to Teamserver to indicate which libraries are in the inventory of this application
    /// for vulnerability reporting.
    /// </summary>
    public interface IAssemblyTracker
    {
        /// <summary>
        /// Builds the records sent to report which libraries the application has loaded.
        /// </summary>
        List<LibraryDTM> GetAppUpdateRecords();
        /// <summary>
        /// Only observations after fromDate are returned, so callers pass the last send time to
        /// avoid resending.
        /// </summary>
        List<LibraryUsageObservationDTM> GetLibraryUsageObservations(System.DateTime fromDate);
        List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(System.DateTime fromDate);

        /// <summary>
        /// The date and time of the last time we sent the observations to Teamserver.
        /// </summary>
        System.DateTime TimeLastAppUpdateSent { get; }

        /// <summary>
        /// The last time we found a brand new assembly loaded into the AppDomain.
        /// </summary>
        System.DateTime LastFoundAssemblyTime { get; set; }

        /// <summary>
        /// Call after a successful send so the next report starts from this point.
        /// </summary>
        void MarkAppUpdateSent();
        void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate);
    }
}
