/*
 * Records a database component whenever an instrumented call exposes a connection string. Execute
 * reads the string from the dataflow context at the location named by the rule. It builds a
 * ConnectionInfo from that string, the rule's database type and, for ODBC only, a driver name, and
 * hands it to the application activity tracker. When the current thread has a request activity, a
 * short title for the component is also attached to that request as supplemental data. The driver
 * name is read by reflection through a PropertyInfo that is looked up once and shared by every
 * instance, guarded by a lock and a volatile flag.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Sensors.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Inventory.Database;
using NLog;
using System;
using System.Reflection;

namespace LanlaTra.Product.Inventory
{
    public class DatabaseComponentAction : IDataflowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DatabaseComponentAction));
        private static readonly object Lock = new object();
        /// <summary>
        /// Set even when no Driver property is found, so the lookup is not repeated. It is volatile
        /// so threads that skip the lock see the write.
        /// </summary>
        private static volatile bool _initialized;
        private readonly ComponentDatabaseRule _rule;
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Static, so the property found on the first connection object's type is reused for later
        /// objects and for every instance of this action.
        /// </summary>
        private static PropertyInfo _driverProperty;

        public DatabaseComponentAction(ComponentDatabaseRule rule, IApplicationActivityTracker applicationActivityTracker, IThreadDataContainer threadDataContainer)
        {
            _rule = rule;
            _applicationActivityTracker = applicationActivityTracker;
            _threadDataContainer = threadDataContainer;
        }

        public void Execute(ref DataflowContext context)
        {
            var connectionStringLocationObject = context.GetSpecifiedObject(_rule.ConnectionStringLocation);

            if (connectionStringLocationObject is null)
            {
                Logger.Warn($"Connection string was null for database component rule: {_rule.MethodSignature}. Unable to report database component.");
                return;
            }

            // Only the ToString result is parsed, so an object whose ToString returns an empty
            // string is handled like a missing one.
            var connectionString = connectionStringLocationObject.ToString();

            if (string.IsNullOrEmpty(connectionString))
            {
                Logger.Warn($"Connection string was empty for database component rule: {_rule.MethodSignature}. Unable to report database component.");
                return;
            }

            var driver = GetDriver(context.ThisObject);
            var connectionInfo = new ConnectionInfo(connectionString, _rule.DatabaseType, driver);

            // A string that fails to parse is dropped without a log entry, unlike the null and
            // empty cases above.
            if (!connectionInfo.ParseSuccess)
            {
                return;
            }

            // The tracker gets the component even outside a request; only the per-request note
            // below needs an active request.
            _applicationActivityTracker.AddDbComponent(connectionInfo);
            // For a rule whose DatabaseType is "ODBC", the title reads "Type: ODBC, Url: "
            // followed by the URL parsed from the connection string.
            var title = $"Type: {connectionInfo.DatabaseType}, Url: {connectionInfo.DatabaseComponent.Url}";

            var requestActivity = _threadDataContainer.ThreadData.RequestActivity;
            if (requestActivity is null)
            {
                return;
            }

            requestActivity.AddOrUpdateSupplementalData(FindingProperties.DatabaseComponent, title);
        }

        /// <summary>
        /// Returns null unless a connection object is present and the rule's type is exactly
        /// "ODBC"; the comparison is case-sensitive, so "odbc" also gives null.
        /// </summary>
        private string GetDriver(object connectionObject)
        {
            if (connectionObject is null)
            {
                return null;
            }

            if (_rule.DatabaseType != "ODBC")
            {
                return null;
            }

            // Double-checked locking: the unlocked test avoids the lock after the first lookup,
            // and InitializeDriverProperty repeats the test inside the lock so that threads
            // arriving together look the property up only once.
            if (!_initialized)
            {
                lock (Lock)
                {
                    InitializeDriverProperty(connectionObject);
                }
            }

            if (_driverProperty != null)
            {
                // The "as string" cast yields null when the property value is not a string.
                return _driverProperty.GetValue(connectionObject, null) as string;
            }

            return null;
        }

        private void InitializeDriverProperty(object connectionObject)
        {
            if (_initialized)
            {
                return;
            }

            // Whichever connection object reaches this point first decides the property that is
            // cached.
            var type = connectionObject.GetType();

            _driverProperty = type.GetProperty("Driver", BindingFlags.Public | BindingFlags.Instance);

            if (_driverProperty is null)
            {
                Logger.Debug(string.Format("Failed to find 'Driver' property on System.Data.Odbc.OdbcConnection. Type was:{0}", type));
            }

            // Set last, so a thread that sees the flag as true also finds _driverProperty already
            // assigned.
            _initialized = true;
        }
    }
}
