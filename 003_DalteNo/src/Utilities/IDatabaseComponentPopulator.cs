/*
 * Turns a database connection type and a connection string into an ApplicationInventoryComponent.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;

namespace DalteNo.Utilities
{
    public interface IDatabaseComponentPopulator
    {
        ApplicationInventoryComponent PopulateDatabaseComponent(DatabaseConnectionType dbType, string connectionString);
    }
}
