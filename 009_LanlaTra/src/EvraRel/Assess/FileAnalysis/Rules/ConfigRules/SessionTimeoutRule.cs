/*
 * Reports a finding when the nearest sessionState section that sets timeout gives a whole number
 * above 30. The search walks up through parent sections until one carries the attribute.
 */
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System;
using System.Collections.Generic;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class SessionTimeoutRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "session-timeout";

        /// <summary>
        /// Only the Minutes component of this value, 30, is used as the limit.
        /// </summary>
        private static readonly TimeSpan Timeout = new TimeSpan(0, 30, 0);

        public SessionTimeoutRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            for (var section = webConfig.GetConfigSection(SectionName.SessionState); section != null; section = section.Parent)
            {
                var attribute = section.Node.Attributes?["timeout"];

                if (attribute == null)
                {
                    continue;
                }

                // For example, a timeout of 45 reports and 30 does not. A value that is not an
                // int, such as 20.5, ends the search with no finding, just as a value within the
                // limit does.
                if (int.TryParse(attribute.Value, out int result))
                {
                    if (result > Timeout.Minutes)
                    {
                        return new List<Sensors.Model.Trace.FindingSensors>
                        {
                            builder.Build(Id, webConfig, section)
                        };
                    }
                }
                return null;
            }
            return null;
        }
    }
}
