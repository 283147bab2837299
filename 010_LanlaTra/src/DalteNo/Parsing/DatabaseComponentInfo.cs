/*
 * Immutable record holding the database details pulled from a connection string.
 */
namespace DalteNo.Parsing;

public record DatabaseComponentInfo(
    string Vendor,
    string RemoteHost,
    int? RemotePort,
    string DatabaseName,
    string UserName,
    string UrlScheme
);
