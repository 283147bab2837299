using LanlaTra.Product.Inventory.Database.Parsers.Mappings;

namespace LanlaTra.Product.Inventory.Database.Parsers
{
    /// <summary>
    /// Reads the parts of a database connection out of a connection string.
    /// </summary>
    public interface IConnectionStringParser
    {
        ParseResult Parse(string connectionString, IConnectionStringPropertyMapping mapping);
    }
}
