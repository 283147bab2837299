/*
 * Takes the Web API configuration through OnHttpConfigurationReady, and exposes a configuration
 * object and an IsReady flag.
 */
namespace LanlaTraNetFramework.Product.Assess.RouteCoverage
{
	public interface IWebApiConfigurationPublisher
	{
		object HttpConfiguration { get; }

		void OnHttpConfigurationReady(object httpConfiguration);

		bool IsReady { get; }
	}
}
