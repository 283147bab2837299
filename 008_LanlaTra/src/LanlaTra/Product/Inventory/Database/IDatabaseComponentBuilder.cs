/*
 * Declares a contract that turns a database connection type, connection string and driver name
 * into an inventory component, signalling success with a boolean.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.Inventory.Database
{
    public interface IDatabaseComponentBuilder
    {
        /// <summary>
        /// A true result guarantees a non-null component; on false it may be null.
        /// </summary>
        bool TryBuild(
            DatabaseConnectionType dbType,
            string connectionString,
            string driverName,
            [NotNullWhen(true)] out ApplicationInventoryComponent? component);
    }
}
