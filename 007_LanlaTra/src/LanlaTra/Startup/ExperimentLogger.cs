/*
 * Implements the experiment logging step that ComponentInitializer invokes after the sensor
 * plugins initialize, keeping the configuration passed at construction.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Startup.Platform;
using NLog;

namespace LanlaTra.Startup
{
	public class ExperimentLogger : IExperimentLogger
	{
		/// <summary>
		/// One static logger named ExperimentLogger is shared by every instance.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger("ExperimentLogger");

		private readonly IConfiguration _config;

		public ExperimentLogger(IConfiguration config)
		{
			_config = config;
		}

		public void Log()
		{
		}
	}
}
