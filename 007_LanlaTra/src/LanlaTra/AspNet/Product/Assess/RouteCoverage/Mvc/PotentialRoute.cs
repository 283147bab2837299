/*
 * Holds a controller name and an action name as one settable pair describing a candidate MVC
 * route.
 */
namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
    public class PotentialRoute
    {
        public string Controller { get; set; }
        public string Action { get; set; }

        public PotentialRoute(string controller, string action)
        {
            Controller = controller;
            Action = action;
        }
    }
}
