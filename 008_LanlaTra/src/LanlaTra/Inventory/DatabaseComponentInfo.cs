/*
 * Immutable record of a database endpoint's vendor, host, optional port, name, user and scheme.
 */
namespace LanlaTra.Inventory
{
    public record DatabaseComponentInfo(
        string Vendor,
        string RemoteHost,
        int? RemotePort,
        string DatabaseName,
        string UserName,
        string UrlScheme
        );
}
