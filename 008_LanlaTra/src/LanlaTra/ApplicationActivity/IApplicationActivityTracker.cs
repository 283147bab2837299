/*
 * Declares tracking of application activity: callers mark each request's start and end, read
 * inventory, protect and per-source activity for the current period, then reset it.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using System.Collections.Generic;

namespace LanlaTra.ApplicationActivity
{
    public interface IApplicationActivityTracker
    {
        ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; }
        IAssemblyTracker Assemblies { get; }

        void Initialize(IConfiguration config);

        void RecordRequestStart();

        /// <summary>
        /// Receives the request's activity together with its user agent, session id and event
        /// sources.
        /// </summary>
        void RecordRequestEnd(RequestActivity requestActivity,
                              string userAgent,
                              string sessionId,
                              List<EventSourceDTO> eventSources);
        AttackerActivity GetProtectActivityForSource(AttackerSource source);
        InventoryActivity ActivityPeriod_GetInventory();
        ProtectActivity ActivityPeriod_GetProtect();

        void ActivityPeriod_Reset();
    }
}
