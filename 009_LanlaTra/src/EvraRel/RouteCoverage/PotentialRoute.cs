/*
 * Pairs a controller class name with an action method name; GetRoutes passes it to UrlPredictor.
 */
namespace EvraRel.RouteCoverage
{
    public class PotentialRoute
    {
        private string _controller;
        private string _action;

        public string Controller { get => _controller; set => _controller = value; }
        public string Action { get => _action; set => _action = value; }
    }
}
