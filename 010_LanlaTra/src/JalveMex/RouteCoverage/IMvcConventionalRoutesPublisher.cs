/*
 * Contract pairing a build context with a signal that callers can raise, check or await.
 */
using System.Threading.Tasks;
using JalveMex.Framework;

namespace JalveMex.RouteCoverage
{
	public interface IMvcConventionalRoutesPublisher
	{
		IApplicationBuildContext BuildContext { get; }

		bool HasSignaled { get; }
		void Signal();
		Task WaitForSignalAsync();
		void Initialize(IApplicationBuildContext buildContext);
	}
}
