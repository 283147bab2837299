/*
 * Immutable record holding a controller name and its route string, with equality compared by
 * value.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    public record WebApiController(string Name, string Route) { }
}
