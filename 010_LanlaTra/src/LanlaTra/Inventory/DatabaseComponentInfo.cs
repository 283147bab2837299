namespace LanlaTra.Inventory
{
    /// <summary>
    /// Info for a Db component
    /// </summary>
    /// <param name="Vendor">Vendor type (SqlServer, Oracle, etc...)</param>
    /// <param name="RemoteHost">Host</param>
    /// <param name="RemotePort">Port</param>
    /// <param name="DatabaseName">Database name</param>
    /// <param name="UserName">User name</param>
    /// <param name="UrlScheme">URL starter information</param>
    public record DatabaseComponentInfo(
        string Vendor,
        string RemoteHost,
        int? RemotePort,
        string DatabaseName,
        string UserName,
        string UrlScheme
    );
}
