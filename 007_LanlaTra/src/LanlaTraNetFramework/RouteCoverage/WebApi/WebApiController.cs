/*
 * Holds a controller's name and route. Because it is a record, two instances with the same pair
 * compare equal.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
	public record WebApiController
	{
		private readonly string _name;

		private readonly string _route;

		public string Name => _name;

		public string Route => _route;

		public WebApiController(string name, string route)
		{
			_name = name;
			_route = route;
		}
	}
}
