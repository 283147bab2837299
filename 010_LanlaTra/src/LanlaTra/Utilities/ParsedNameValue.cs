namespace LanlaTra.Utilities
{
    /// <summary>
    /// A named value found during named value parsing, tracking.
    /// </summary>
    public record ParsedNameValue(string Name, string Value);
}
