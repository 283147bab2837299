using System;
using System.Text.RegularExpressions;
using DalteNo.Configurations;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for detecting whether the Teamserver environment is an Internal SAAS, SAAS Environment, CE environment or EOP
    /// </summary>
    public class TeamServerEnvironmentGetter
    {
        private readonly Configurations.IConfiguration _config;

        /// Constructs a <see cref="TeamServerEnvironmentGetter"/>
        /// <param name="config">The configuration settings loaded for the agent. Must have "api.url" setting set</param>
        public TeamServerEnvironmentGetter(Configurations.IConfiguration config)
        {
            _config = config;
        }

        /// <summary>
        /// Gets the type of TeamServer environment from the "api.url" setting
        /// </summary>
        public TeamServerEnvironment GetTeamServerEnvironment()
        {
            // A missing or relative api.url fails to parse and yields Error.
            if (Uri.TryCreate(_config.GetStringValue("api.url"), UriKind.Absolute, out var uriData))
            {
                //If you change something here make sure to update the data returned from AgentMetricsReportJob!
                var uriHost = uriData.Host;
                // Order matters: exact hosts and the cs### pattern are tested before the wider
                // suffix rules below, otherwise those hosts would be reported as Eop. The regex is
                // unanchored and case-sensitive, unlike the other comparisons.
                if (uriHost.Equals("app.vendorsaas.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.Equals("app.vendorsaas-jp.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.Equals("eval.vendorsaas.example", StringComparison.OrdinalIgnoreCase) ||
                    Regex.IsMatch(uriHost, @"cs\d{3}\.vendorsaas\.example"))
                {
                    return TeamServerEnvironment.SaaSDefault;
                }

                if (uriHost.EndsWith(".vendorinternal.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.EndsWith(".vendorinternal-jp.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.Equals("alpha.vendorsaas.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.Equals("apptwo.vendorsaas.example", StringComparison.OrdinalIgnoreCase))
                {
                    return TeamServerEnvironment.SaaSInternal;
                }

                // This must come before the Eop suffix check, because ce.vendorsaas.example also
                // ends with .vendorsaas.example.
                if (uriHost.Equals("ce.vendorsaas.example", StringComparison.OrdinalIgnoreCase))
                {
                    return TeamServerEnvironment.SaaSCe;
                }

                if (uriHost.EndsWith(".vendorsaas.example", StringComparison.OrdinalIgnoreCase) ||
                    uriHost.EndsWith(".vendorsaas-jp.example", StringComparison.OrdinalIgnoreCase))
                {
                    return TeamServerEnvironment.Eop;
                }

                // Any host that parses but matches none of the known domains is reported as
                // SaaSCustom.
                return TeamServerEnvironment.SaaSCustom;
            }
            
            return TeamServerEnvironment.Error;
        }
    }
}
