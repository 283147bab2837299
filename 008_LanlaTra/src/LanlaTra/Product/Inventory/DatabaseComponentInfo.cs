namespace LanlaTra.Product.Inventory
{
    /// <summary>
    /// Represents the information for a database component in a string-based way.
    /// Example: 
    ///     Vendor = "MySQL"
    ///     RemoteHost = "localhost";
    ///     RemotePort = 8994;
    ///     DatabaseName = "Web_App";
    ///     UserName = "Admin";
    ///     UrlScheme = "ado:mysql";
    /// </summary>
    public record DatabaseComponentInfo(
        string Vendor,
        string? RemoteHost,
        int? RemotePort,
        string? DatabaseName,
        string? UserName,
        string? UrlScheme
    );
}
