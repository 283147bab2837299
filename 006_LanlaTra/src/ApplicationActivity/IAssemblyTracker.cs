/*
 * Contract for tracking assemblies and library usage. SendLibraryUsageReportJob compares
 * LastFoundAssemblyTime with its own last-send time. It then passes that time to
 * GetLibraryUsageObservations to get only newer observations.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;


namespace LanlaTra.ApplicationActivity
{
    public interface IAssemblyTracker
    {
        DateTime LastFoundAssemblyTime { get; set; }
        DateTime TimeLastAppUpdateSent { get; }
        List<LibraryDTM> GetAppUpdateRecords();
        void MarkAppUpdateSent();
        void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate);
        List<LibraryUsageObservationDTM> GetLibraryUsageObservations(DateTime fromDate);
        List<ApplicationInventoryLibrary> GetRecordsWithClassCountUpdates(DateTime fromDate);
    }
}
