/*
 * Reports a sessionState section whose timeout attribute, read as whole minutes, exceeds
 * SessionTimeoutThreshold. It walks from the nearest section up through its parents and returns a
 * one-item list for the first such level, or null.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model.Trace;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Product.Assess.FileAnalysis.Builders;

namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.Rules.ConfigRules
{
    public class SessionTimeoutRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;
        public string Id { get { return "session-timeout"; } }

        public bool AppliesToLocations { get { return false; } }

        public SessionTimeoutRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var sessionNode = webConfig.GetConfigSection(SectionName.SessionState);
            var setting = sessionNode;

            while (setting != null)
            {
                var timeout = setting?.Node.Attributes?["timeout"];
                int res;

                // A missing or non-integer timeout at this level is skipped, and the parent is
                // checked instead.
                if (timeout != null
                    && int.TryParse(timeout.Value, out res))
                {

                    // Minutes is the minutes component of the 30-minute span, so the limit here is
                    // 30: timeout="45" is reported, while "30" is not.
                    if (res > SessionTimeoutThreshold.Minutes)
                    {
                        return new List<FindingSensors> {_builder.Build(Id, webConfig, setting)};
                    }

                }

                setting = webConfig.GetParentConfigSection(setting);
            }

            return null;
        }

        private static readonly TimeSpan SessionTimeoutThreshold = new TimeSpan(0, 30, 0);
    }
}
