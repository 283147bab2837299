namespace LanlaTra.Inventory;

/// <summary>
/// This improves on the existing DbComponentInfoDTO
/// </summary>
public record DatabaseComponentInfo(
        string Vendor,
        string? RemoteHost,
        int? RemotePort,
        string? DatabaseName,
        string? UserName,
        string? UrlScheme);
