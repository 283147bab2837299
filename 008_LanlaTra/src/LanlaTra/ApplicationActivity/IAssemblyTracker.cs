using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages;

namespace LanlaTra.ApplicationActivity
{
    /// <summary>
    /// Tracks loaded assemblies and the times of library updates for reporting.
    /// </summary>
    public interface IAssemblyTracker
    {
        /// <summary>
        /// Gets or sets the last date and time when a record indicated an assembly was found.
        /// This is used in the session response header.
        /// </summary>
        /// <value>
        /// The last found assembly date.
        /// </value>
        DateTime LastFoundAssemblyTime { get; set; }


        /// <summary>
        /// Gets the time last application update message was sent to the service
        /// </summary>
        DateTime TimeLastAppUpdateSent { get; }

        /// <summary>
        /// Gets all application update records produced since the last time GetAppUpdateRecords was called.
        /// </summary>
        List<LibraryDTM> GetAppUpdateRecords();

        /// <summary>
        /// Read the library record store and return records updated after <c>fromDate</c>.
        /// </summary>
        List<LibraryUsageObservationDTM> GetLibraryUsageObservations( DateTime fromDate );

        /// <summary>
        /// Read the library record store and return records updated after <c>fromDate</c>.
        /// </summary>
        List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates( DateTime fromDate );

        /// <summary>
        /// Updates TimeLastAppUpdateSent. Call it only after a send succeeds, or records may be
        /// treated as already sent.
        /// </summary>
        void MarkAppUpdateSent();

        /// <summary>
        /// Called for each assembly load or update. It may refresh LastFoundAssemblyTime and the
        /// pending update records.
        /// </summary>
        void OnAssemblyUpdate( AssemblyUpdateAssembly assemblyUpdate );
    }
}
