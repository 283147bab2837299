namespace JalveMex.Utilities.DatabaseComponents
{
    /// <summary>
    /// The fields a database vendor's connection string gives the inventory component.
    /// </summary>
    public interface IConnectionStringKeyValueProcessor
    {
        IConnectionStringKeyValue Vendor { get; }
        IConnectionStringKeyValue RemoteHost { get; }
        IConnectionStringKeyValue RemotePort { get; }
        IConnectionStringKeyValue DatabaseName { get; }
        IConnectionStringKeyValue UserName { get; }
        IConnectionStringKeyValue UrlScheme { get; }
    }
}
