/*
 * Immutable event source pair; both type and name must be set at initialization.
 */
namespace LanlaTra.Model;

public class EventSourceDTO
{
    public required EventSourceType SourceType { get; init; }
    public required string SourceName { get; init; }
}
