using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
	/// <summary>
	/// Collects on demand, user defined, scoped values to be sent when StatusReport is called.
	/// </summary>
	public interface IStatusReportDynamicTags
	{
		/// <summary>
		/// Adds a new tag provided by the user.
		/// </summary>
		/// <param name="name">Tag Name</param>
		/// <param name="value">Tag Value, can be null.</param>
		void AddTag(string name, string value);

		/// <summary>
		/// Getter method that collects all available tags and sent to java sensor
		/// </summary>
		/// <returns>
		/// Collection of category (tag) names and application metric counters.
		/// </returns>
		Task<IDictionary<string, string>> GetTags(CancellationToken cancellationToken, System.TimeSpan timeout);
	}
}
