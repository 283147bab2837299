/*
 * Immutable record holding an action name and its parameter string, with equality compared by
 * value.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    public record WebApiAction(string Name, string Parameters) { }
}
