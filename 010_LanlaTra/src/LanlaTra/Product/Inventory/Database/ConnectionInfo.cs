using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Inventory.Database
{
    /// <summary>
    /// Carries a connection string and its source through parsing. DatabaseComponent starts as an
    /// empty component, so it is never null, and ParseSuccess stays false until a parser sets it.
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// The connectionString being used by the database driver. This property is read-only.
        /// </summary>
        public string ConnectionString { get; }

        /// <summary>
        /// This property is custom defined for its usage type. For example, FastMember assigns it's
        /// value as the Type property of the respective MemberSet.
        /// </summary>
        public string DatabaseType { get; }

        /// <summary>
        /// This property is defined by the wrapper class that assigns it a value.
        /// For example, FastMember assigns "FastMember" to it's value.
        /// </summary>
        public string Driver { get; }

        /// <summary>
        /// This property specifics whether the parse was successful or not
        /// </summary>
        public bool ParseSuccess { get; set; }
        
        /// <summary>
        /// This property defines the final ApplicationInventoryComponent that will be added onto the TraceEvent.
        /// The ApplicationInventoryComponent contains meaningful information about the inventory item such as:
        /// Hostname, Port Number, IP Address, Protocol, and more.
        /// </summary>
        public ApplicationInventoryComponent DatabaseComponent { get; set; } = new ApplicationInventoryComponent();

        /// <summary>
        /// No value is checked here, so any of the three arguments may be null.
        /// </summary>
        public ConnectionInfo(string connectionString, string databaseType, string driver)
        {
            ConnectionString = connectionString;
            DatabaseType = databaseType;
            Driver = driver;
        }
    }
}
