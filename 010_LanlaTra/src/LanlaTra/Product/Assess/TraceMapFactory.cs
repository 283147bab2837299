/*
 * Picks the trace map kind once, at construction, and returns a new map of that kind on every
 * CreateTraceMap call.
 */
namespace LanlaTra.Product.Assess
{
	using DalteNo.Configurations;
	using DalteNo.Utilities;
	using LanlaTra.Utilities;

	public class TraceMapFactory : ITraceMapFactory
	{
        private readonly ILoggingExtensions _loggingExtensions;
		private readonly bool _isStructDataflowEnabled;

		public TraceMapFactory(ILoggingExtensions loggingExtensions, IRuntimeUtil runtimeUtil, IConfiguration config)
		{
			_loggingExtensions = loggingExtensions;
			// Struct dataflow needs a non-Core runtime and the config flag; on .NET Core the flag
			// is never read.
			_isStructDataflowEnabled = !runtimeUtil.NetCore 
					&& config.GetBoolValue("agent.dotnet.enable_struct_dataflow");
		}

		public ITraceMap CreateTraceMap()
		{
			return _isStructDataflowEnabled ? (ITraceMap) new StructDataflowTraceMap(_loggingExtensions)
				: (ITraceMap) new TraceMap(_loggingExtensions);
		}
	}
}
