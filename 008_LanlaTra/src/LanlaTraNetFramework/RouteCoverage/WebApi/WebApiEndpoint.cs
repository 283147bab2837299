/*
 * Flattens an action and its controller into one value that exposes the action name, parameters,
 * controller name and route. Record equality compares the two stored objects, so it follows their
 * own equality.
 */
namespace LanlaTraNetFramework.RouteCoverage.WebApi
{
    public record WebApiEndpoint
    {
        private readonly WebApiAction _action;
        private readonly WebApiController _controller;

        public WebApiEndpoint(WebApiAction action, WebApiController controller)
        {
            this._action = action;
            this._controller = controller;
        }

        public string Action => this._action.Name;

        public string Parameters => this._action.Parameters;

        public string Controller => this._controller.Name;

        public string Route => this._controller.Route;
    }
}
