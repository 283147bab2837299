using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNo.Telemetry
{
	/// <summary>
	/// An object that can return default tagst that will be passed in telemetry requests
	/// to the Telrario UI.
	/// </summary>
	public interface ITelemetryTagContainer
	{
		/// <summary>
		/// Returns a value indicating if tags have been cached for this session/application launch.
		/// </summary>
		bool AreTagsCached { get; }
		/// <summary>
		/// Returns a value indicating if the machine ID has been cached of this session/application launch.
		/// </summary>
		bool IsMachineIdCached { get; }
		/// <summary>
		/// Gets the default tags that are expected to be included in QE requests based on communication contract version.
		/// </summary>
		/// <remarks>
		/// The values are cached by this implementation and returned pre execution.
		/// </remarks>
		Task<IDictionary<string, string>> GetDefaultTags(CancellationToken cancellationToken = default);
		/// <summary>
		/// Gets the machine id from the current instance.
		/// </summary>
		/// <remarks>
		/// The value is cached by this implemenation and returned pre execution.
		/// </remarks>
		Task<string> GetMachineId(CancellationToken cancellationToken = default);
	}
}
