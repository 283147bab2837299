using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Inventory.Database
{
    /// <summary>
    /// Contains normalized data about a database, similar to a date transfer object/Glorified data
    /// structure to allow passing of data for and around inventory components
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// Gets raw connection string.
        /// </summary>
        public string ConnectionString { get; }

        /// <summary>
        /// Gets name of DB, normalized
        /// </summary>
        public string DatabaseType { get; }

        /// <summary>
        /// Gets raw driver name.
        /// </summary>
        public string Driver { get; }

        /// <summary>
        /// Helpful to indicate that the parse operation failed.
        /// </summary>
        public bool ParseSuccess { get; set; }

        /// <summary>
        /// Gets/sets the DBComponent used to report the location of the DB
        /// </summary>
        public ApplicationInventoryComponent DatabaseComponent { get; set; } = new ApplicationInventoryComponent();

        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionInfo"/> class.
        /// </summary>
        public ConnectionInfo(string connectionString, string databaseType, string driver)
        {
            ConnectionString = connectionString;
            DatabaseType = databaseType;
            Driver = driver;
        }
    }
}
