/*
 * Holds the Web API HttpConfiguration object once it is handed over, and lets consumers check
 * IsReady before reading it, since reading it earlier throws.
 */
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
    public class WebApiConfigurationPublisher : IWebApiConfigurationPublisher
    {
        private object _httpConfiguration;
        public bool IsReady => _httpConfiguration != null;
        public object HttpConfiguration => _httpConfiguration ?? throw new System.Exception("This 'WebApiConfigurationPublisher' is not ready, consider checking IsReady before accessing this property.");

        public void OnHttpConfigurationReady(object httpConfiguration)
        {
            // Passing null returns the publisher to the not-ready state, and a later call replaces
            // the stored object.
            _httpConfiguration = httpConfiguration;
        }
    }
}
