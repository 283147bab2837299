using LanlaTra.ApplicationActivity;
using LanlaTra.Model.Http;
using System.Collections.Generic;

namespace LanlaTra.Model
{
    using DalteNo.Configurations;
    using DalteNo.TeamServerMessages.ApplicationActivity;

    /// <summary>
    /// Tracks request, inventory and protect activity for each reporting period.
    /// </summary>
    public interface IApplicationActivityTracker
    {
        /// <summary>
        /// See notes in <see cref="ApplicationActivityTotalStatistics"/> for why these are seperate
        ///
        /// If you change how this method functions, please update <see cref="AspNetServerHeadersCollector"/>.
        /// </summary>
        ApplicationActivityTotalStatistics StatisticsForRemoteStatuses { get; }

        /// <summary>
        /// Must be called before any requests are recorded.
        /// </summary>
        void Initialize(IConfiguration config);

        /// <summary>
        /// Called at request start, paired with RecordRequestEnd.
        /// </summary>
        void RecordRequestStart();

        void RecordRequestEnd(RequestData request, RequestActivity requestActivity, string userAgent, string sessionId,
            List<EventSourceDTO> eventSources);

        AttackerActivity GetProtectActivityForSource(AttackerSource source);

        /// <summary>
        /// Reads the current period; call ActivityPeriod_Reset once it has been reported so the
        /// next period starts empty.
        /// </summary>
        InventoryActivity ActivityPeriod_GetInventory();

        ProtectActivity ActivityPeriod_GetProtect();

        void ActivityPeriod_Reset();

        //for websocket inventory

        void AddWsComponent(string normalizedUrl);

        /// <summary>
        /// Add/Has pairs keep a component from being reported more than once.
        /// </summary>
        bool HasWsComponent(string normalizedUrl);

        //for ldap inventory

        void AddLdapComponent(string ldap);

        bool HasLdapComponent(string ldap);

        void AddDbComponent(Product.Inventory.Database.ConnectionInfo connectionInfo);

        /// <summary>
        /// Looks up a database component by connection string and type, but adds it from a
        /// ConnectionInfo.
        /// </summary>
        bool HasDbComponent(string connectionString, string dbType);
    }
}
