/*
 * Holds the HTTP configuration object once it is handed over; IsReady reports whether the last
 * value passed in was non-null.
 */
namespace LanlaTraNetFramework.RouteCoverage
{
    public class WebApiConfigurationPublisher : IWebApiConfigurationPublisher
    {
        public object HttpConfiguration { get; private set; }

        public void OnHttpConfigurationReady(object httpConfiguration)
        {
            HttpConfiguration = httpConfiguration;
        }

        public bool IsReady => HttpConfiguration != null;
    }
}
