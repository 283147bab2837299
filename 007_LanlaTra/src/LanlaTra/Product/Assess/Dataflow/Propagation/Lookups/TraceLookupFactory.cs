/*
 * Picks the trace lookup for a propagation rule by checking its traits in a fixed order, so an
 * earlier match wins over a later one. The lookups are held in fields and shared across every rule
 * that maps to them.
 */
using System;
using DalteNo.Configurations;
using LanlaTra.Instrumentation.Policy.DataFlow;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
    /// <summary>
    /// Decides which <see cref="ITraceLookup"/> is appropriate for a given rule.
    /// </summary>
    public class TraceLookupFactory : ITraceLookupFactory
    {
        private readonly ITraceLookup _objectLookup;
        private readonly ITraceLookup _stringArrayLookup;
        private readonly ITraceLookup _sbLookup;
        private readonly ITraceLookup _xmlSerializerLookup;
        private readonly ITraceLookup _buildAbsoluteLookup;

        public ITraceLookup Create(PropagatorRule rule)
        {
            // Checked before the class and signature tests, so any rule with a string array source
            // gets the string array lookup, even a StringBuilder Append call.
            if (rule.HasSourceOfType("System.String[]"))
            {
                return _stringArrayLookup;
            }

            // Only Append and Insert on either builder type reach the builder lookup; other
            // builder methods fall through to the signature checks.
            switch (rule.SigInfo.ClassType)
            {
                case "System.Text.StringBuilder" when rule.SigInfo.MethodName == "Append":
                case "System.Text.StringBuilder" when rule.SigInfo.MethodName == "Insert":
                case "System.Text.ValueStringBuilder" when rule.SigInfo.MethodName == "Append":
                case "System.Text.ValueStringBuilder" when rule.SigInfo.MethodName == "Insert":
                    return _sbLookup;
            }

            switch (rule.MethodSignature)
            {
                case XmlSerializerTraceLookup.NetStandardSignature:
                case XmlSerializerTraceLookup.NetFrameworkSignature:
                    return _xmlSerializerLookup;
            }
            if (rule.MethodSignature == "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)")
            {
                return _buildAbsoluteLookup;
            }

            // Every rule that matches none of the cases above gets the general object lookup.
            return _objectLookup;
        }
    }
}
