/*
 * Picks the trace-map type once, at construction. StructDataflowTraceMap is chosen only when the
 * runtime is not .NET Core and "agent.dotnet.enable_struct_dataflow" is true; otherwise TraceMap
 * is used. Each CreateTraceMap call returns a new map that shares the logging extensions.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess
{
	public class TraceMapFactory : ITraceMapFactory
	{
		private readonly ILoggingExtensions _loggingExtensions;

		private readonly bool _isStructDataflowEnabled;

		public TraceMapFactory(ILoggingExtensions loggingExtensions, IRuntimeUtil runtimeUtil, IConfiguration config)
		{
			_loggingExtensions = loggingExtensions;

			// The && short-circuits, so on .NET Core the config key is never read.
			_isStructDataflowEnabled = !runtimeUtil.NetCore &&
				config.GetBoolValue("agent.dotnet.enable_struct_dataflow");
		}

		public ITraceMap CreateTraceMap()
		{
			if (_isStructDataflowEnabled)
			{
				return new StructDataflowTraceMap(_loggingExtensions);
			}

			return new TraceMap(_loggingExtensions);
		}
	}
}
