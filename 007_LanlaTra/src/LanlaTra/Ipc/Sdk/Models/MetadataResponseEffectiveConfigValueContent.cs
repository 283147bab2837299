/*
 * One effective configuration entry: its value, redaction flag and source.
 */
namespace LanlaTra.Ipc.Sdk.Models;

public class MetadataResponseEffectiveConfigValueContent
{
    public string? Value { get; set; }
    public bool Redacted { get; set; }
    public string? Source { get; set; }
}
