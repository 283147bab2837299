namespace LanlaTra.Product.Inventory.Database.Parsers.Mappings
{
    /// <summary>
    /// The connection string keys, tried in order, that name each part of a database connection.
    /// </summary>
    public interface IConnectionStringPropertyMapping
    {
        string[] ProtocolKeys { get; }
        string[] HostKeys { get; }
        string[] PortKeys { get; }
        string[] DatabaseKeys { get; }
    }
}
