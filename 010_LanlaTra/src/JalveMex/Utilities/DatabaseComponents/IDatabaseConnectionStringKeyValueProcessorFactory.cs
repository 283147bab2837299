using DalteNo.TeamServerMessages.AppUpdate;

namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// Gives the connection string key-value processor of a database type.
    /// </summary>
    public interface IDatabaseConnectionStringKeyValueProcessorFactory
    {
        IConnectionStringKeyValueProcessor Create(DatabaseConnectionType dbType);
    }
}
