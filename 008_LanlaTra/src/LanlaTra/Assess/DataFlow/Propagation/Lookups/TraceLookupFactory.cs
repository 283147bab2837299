/*
 * Chooses the trace lookup strategy for a propagator rule. Checks run in a fixed order and the
 * first match wins: a string-array source, a StringBuilder or ValueStringBuilder Append or Insert,
 * either XmlSerializer constructor signature, the BuildAbsolute signature, and otherwise the
 * general object lookup. Because of this order, a builder Append rule that has a System.String[]
 * source gets the string-array lookup, not the builder one.
 */
using System;
using System.Text;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Policy.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class TraceLookupFactory : ITraceLookupFactory
    {
        private readonly ITraceLookup _objectLookup;

        private readonly ITraceLookup _stringArrayLookup;

        private readonly ITraceLookup _sbLookup;

        private readonly ITraceLookup _xmlSerializerLookup;

        private readonly ITraceLookup _buildAbsoluteLookup;

        public ITraceLookup Create(PropagatorRule rule)
        {
            if (rule.HasSourceOfType("System.String[]"))
            {
                return _stringArrayLookup;
            }

            // Both the class name and the method name must match; other builder methods such as
            // ToString fall through to the later checks.
            if ((rule.SigInfo.ClassType == "System.Text.StringBuilder" || rule.SigInfo.ClassType == "System.Text.ValueStringBuilder") && (rule.SigInfo.MethodName == "Append" || rule.SigInfo.MethodName == "Insert"))
            {
                return _sbLookup;
            }

            // These two signatures equal XmlSerializerTraceLookup's NetFrameworkSignature and
            // NetStandardSignature; they differ only by the trailing Evidence parameter.
            if (rule.MethodSignature == "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)" || rule.MethodSignature == "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)")
            {
                return _xmlSerializerLookup;
            }

            // Exact string match with BuildAbsoluteTraceLookup.Signature, so a change in parameter
            // types would miss this branch.
            if (rule.MethodSignature == "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)")
            {
                return _buildAbsoluteLookup;
            }

            // Fallback for every rule that none of the checks above matched.
            return _objectLookup;
        }
    }
}
