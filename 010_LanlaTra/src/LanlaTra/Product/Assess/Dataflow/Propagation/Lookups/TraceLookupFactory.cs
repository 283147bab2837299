using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Utilities.Reflection;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class TraceLookupFactory: ITraceLookupFactory
    {
        /// <summary>
        /// Used for types that which do not require dataflow lookup logic.
        /// </summary>
        private readonly ITraceLookup _objectLookup;

        /// <summary>
        /// Used for types which propagate data from String[] to <see cref="System.String"/>, such
        /// as string.Join methods.
        /// </summary>
        private readonly ITraceLookup _stringArrayLookup;

        /// <summary>
        /// Used for Append and Insert on <see cref="System.Text.StringBuilder"/> and System.Text.ValueStringBuilder.
        /// </summary>
        private readonly ITraceLookup _sbLookup;

        /// <summary>
        /// Used to link the types of serialized objects through <see cref="System.Xml.Serialization.XmlSerializer"/>.
        /// </summary>
        private readonly ITraceLookup _xmlSerializerLookup;
        
        /// <summary>
        /// Used to link the parameters to <code>Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute</code>.
        /// </summary>
        private readonly ITraceLookup _buildAbsoluteLookup;

        public TraceLookupFactory(IThreadDataContainer threadDataContainer, IPathStringAndQueryStringAccessorFactory pathStringAndQueryStringAccessorFactory)
        {
            _objectLookup = new NormalTraceLookup(threadDataContainer);
            _stringArrayLookup = new StringArrayTraceLookup(threadDataContainer);
            _sbLookup = new StringBuilderTraceLookup(threadDataContainer);
            _xmlSerializerLookup = new XmlSerializerTraceLookup(threadDataContainer);
            _buildAbsoluteLookup = new BuildAbsoluteTraceLookup(threadDataContainer, pathStringAndQueryStringAccessorFactory);
        }

        /// <summary>
        /// Creates the appropriate <see cref="ITraceLookup"/> instance for the given method.
        /// </summary>
        /// <param name="rule">The propagation rule for the target method.</param>
        /// <returns>An appropriate <see cref="ITraceLookup"/> instance for the given method.</returns>
        public ITraceLookup Create(PropagatorRule rule)
        {
            // Checked before the class and method tests, so a rule with a String[] source gets the
            // array lookup even when it is also a StringBuilder Append or Insert.
            if (rule.HasSourceOfType("System.String[]")) return _stringArrayLookup;
            var classType = rule.SigInfo.ClassType;
            // Only Append and Insert on these two builder types use the builder lookup; their
            // other methods fall through to the later checks.
            if (classType == "System.Text.StringBuilder" ||
                classType == "System.Text.ValueStringBuilder")
            {
                var methodName = rule.SigInfo.MethodName;
                if (methodName == "Append" || methodName == "Insert")
                {
                    return _sbLookup;
                }
            }

            // Both constructor overloads are matched because the framework variant carries an
            // extra Evidence parameter; the lookup itself accepts either by its parameter count.
            if (rule.MethodSignature == XmlSerializerTraceLookup.NetFrameworkSignature ||
                rule.MethodSignature == XmlSerializerTraceLookup.NetStandardSignature)
            {
                return _xmlSerializerLookup;
            }
            
            // Compared as an exact signature string, so a change to any parameter type in the
            // overload makes this rule fall back to the object lookup.
            if (rule.MethodSignature ==
                "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)")
            {
                return _buildAbsoluteLookup;

            }

            // Default for every rule that no check above matched.
            return _objectLookup;
        }
    }
}
