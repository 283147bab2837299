using System;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Rule used to determine if the <trace /> section of the application's
	/// ApplicationWeb.config file enables tracing for remote requests. If it does then this is
	/// returned as a finding with this rule's id.
	/// </summary>
	public class TraceEnabledRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id => "trace-enabled";

		public bool AppliesToLocations => false;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public TraceEnabledRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		/// <summary>
		/// Evaluates the ApplicationWeb.config files corresponding to the deployed application.
		/// </summary>
		/// <returns>
		/// If trace is set to true and localOnly is set to false returns a list with the finding
		/// else returns null.
		/// </returns>
		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// A finding needs both enabled and localOnly present on the trace section.
			var traceSection = webConfig.GetConfigSection(SectionName.Trace);
			if (traceSection != null)
			{
				var attributeCollection = traceSection.Node.Attributes;
				var trace = attributeCollection?["enabled"];

				if (trace != null)
				{
					// Missing localOnly is not reported, even when tracing is enabled.
					var localOnly = traceSection.Node.Attributes["localOnly"];

					if (localOnly != null)
					{
						// Reported only for enabled="true" together with localOnly="false", in any
						// letter case.
						if (string.Equals(
							Boolean.TrueString,
							trace.Value,
							StringComparison.OrdinalIgnoreCase))
						{
							if (string.Equals(
								Boolean.FalseString,
								localOnly.Value,
								StringComparison.OrdinalIgnoreCase))
							{
								return new List<FindingSensors>
								{
									_builder.Build(
										Id,
										webConfig,
										traceSection)
								};
							}
						}
					}
				}
			}

			return null;
		}
	}
}
