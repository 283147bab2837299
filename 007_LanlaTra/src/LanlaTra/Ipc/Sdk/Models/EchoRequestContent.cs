namespace LanlaTra.Ipc.Sdk.Models;

/// <summary>
/// Carries a string for the echo exchange.
/// </summary>
public class EchoRequestContent : IIpcRequestContent
{
    /// <summary>
    /// Gets or sets an arbitrary string value.
    /// </summary>
    public string? Value { get; set; }
}
