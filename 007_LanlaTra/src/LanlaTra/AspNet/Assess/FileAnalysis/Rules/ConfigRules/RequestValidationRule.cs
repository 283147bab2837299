using System;
using System.Globalization;
using System.Collections.Generic;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Diagnostics;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
	/// <summary>
	/// Implementation of the IConfigFileRule that produces findings.
	/// </summary>
	/// <remarks>
	/// This rule is designed to detect if validateRequest is disabled
	/// </remarks>
	public class RequestValidationRule : IConfigFileRule
	{
		private readonly IConfigVulnerabilityBuilder _builder;

		/// <summary>
		/// Gets the id of this rule.
		/// </summary>
		public string Id
		{
			get { return "request-validation-disabled"; }
		}

		public bool AppliesToLocations => true;

		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		/// <param name="builder">Builds the findings reported by this rule</param>
		public RequestValidationRule(IConfigVulnerabilityBuilder builder)
		{
			_builder = builder;
		}

		public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
		{
			// Modes below this version are the ones where the pages validateRequest setting still
			// decides whether validation runs.
			const double targetVersion = 4.0;

			// First we want to check the httpRuntime section to determine the
			// request validation mode.  Without an explicit mode there is nothing to report.
			var httpRuntimeSection = webConfig.GetConfigSection(SectionName.HttpRuntime);
			var requestValidation = httpRuntimeSection?.Node.Attributes?["requestValidationMode"];

			if (requestValidation == null)
			{
				return null;
			}

			// a value of 0.0 indicates the
			// validation is disabled
			if (requestValidation.Value == "0.0")
			{
				return new List<FindingSensors>
				{
					_builder.Build(
						Id,
						webConfig,
						httpRuntimeSection)
				};
			}

			// at this point we know that the requestValidationMode is a
			// positive value indicating request validation is on.  This
			// rule only deals with versions less than 4.0.  requestValidationMode
			// is first implemented with .NET 4; however,
			// there are some unsupportable client frameworks that are configured
			// for 2.0, 3.0, but exist on a system with .NET 4.  Thus
			// the rule will test the requestValidationMode attribute
			// to see if it is specifically enabled for 2.0, 3.0 or 3.0.5 (ie v3.5)

			// return if the requestValidationMode is enabled for
			// v4.0 or greater.  This rule simply addresses
			// frameworks with an explicit config of 2.0, 3.0, 3.0.5 (v 3.5)
			// Note: 3.0.5 is the version that corresponds to v 3.5 within the web configs
			var success = double.TryParse(
				requestValidation.Value,
				NumberStyles.Float,
				CultureInfo.InvariantCulture,
				out var configVersion);
			// An unparseable mode is not reported.
			if (!success)
			{
				return null;
			}

			// Example: "4.5" parses to 4.5 and returns null, while "2.0" continues to the pages
			// check.
			if (configVersion >= targetVersion)
			{
				return null;
			}

			// Now we are in a state where we are explicitly told that the mode is not
			// v4.0 or greater, so now we must ensure that the validateRequest is not disabled
			// by a root or location specific web.config.
			var pagesSection = webConfig.GetConfigSection(SectionName.Pages);

			// Only an explicit validateRequest="false" in any letter case is reported; a missing
			// attribute or any other value is not.
			var pagesAttribute = pagesSection?.Node.Attributes?["validateRequest"];

			if (pagesAttribute != null)
			{
				if (string.Equals(
					Boolean.FalseString,
					pagesAttribute.Value,
					StringComparison.OrdinalIgnoreCase))
				{
					return new List<FindingSensors>
					{
						_builder.Build(
							Id,
							webConfig,
							pagesSection)
					};
				}
			}

			return null;
		}
	}
}
