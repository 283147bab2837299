/*
 * Declares the contract that turns a database connection type and its connection string into an
 * application inventory component.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppUpdate;
using DalteNo.TeamServerMessages;

namespace DalteNo.Utilities
{
    public interface IDatabaseComponentPopulator
    {
        ApplicationInventoryComponent PopulateDatabaseComponent(DatabaseConnectionType dbType, string connectionString);
    }
}
