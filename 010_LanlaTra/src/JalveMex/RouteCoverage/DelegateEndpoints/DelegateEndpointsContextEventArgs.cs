/*
 * Event payload that carries the application build context whose delegate endpoints were built.
 */
using System;

namespace JalveMex.RouteCoverage.DelegateEndpoints
{
	public class DelegateEndpointsContextEventArgs : EventArgs
	{
		public IApplicationBuildContext BuildContext { get; }

		public DelegateEndpointsContextEventArgs(IApplicationBuildContext buildContext)
		{
			BuildContext = buildContext;
		}
	}
}
