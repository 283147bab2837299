/*
 * Picks the trace lookup strategy for a propagator rule. The four lookups are built once per
 * factory and shared by every rule that maps to them. Checks run in a fixed order, and the first
 * match wins.
 */
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Propagation.Creators;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class TraceLookupFactory : ITraceLookupFactory
    {
        /// <summary>
        /// The fallback lookup used when no special case applies.
        /// </summary>
        private readonly ITraceLookup _objectLookup;
        private readonly ITraceLookup _stringArrayLookup;
        private readonly ITraceLookup _sbLookup;
        private readonly ITraceLookup _xmlSerializerLookup;

        public TraceLookupFactory(IAssessContext assessContext)
        {
            _objectLookup = new NormalTraceLookup(assessContext);
            _stringArrayLookup = new StringArrayTraceLookup(assessContext);
            _sbLookup = new StringBuilderTraceLookup(assessContext);
            _xmlSerializerLookup = new XmlSerializerTraceLookup(assessContext);
        }

        #region Implementation of ITraceLookupFactory

        public ITraceLookup Create(PropagatorRule rule)
        {
            // Checked first, so a StringBuilder or XmlSerializer rule that has a string[] source
            // still gets the array lookup.
            if (rule.HasSourceOfType("System.String[]"))
            {
                return _stringArrayLookup;
            }

            // Only Append and Insert on StringBuilder use the StringBuilder lookup; its other
            // methods fall through.
            if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                if (rule.SigInfo.MethodName == "Append" || rule.SigInfo.MethodName == "Insert")
                {
                    return _sbLookup;
                }
            }
            // Matches either of the two XmlSerializer constructor signatures exactly, as plain
            // strings.
            if (rule.MethodSignature == XmlSerializerTraceLookup.NetFrameworkSignature || rule.MethodSignature == XmlSerializerTraceLookup.NetStandardSignature)
            {
                return _xmlSerializerLookup;
            }

            // Every rule that matches none of the cases above uses this lookup.
            return _objectLookup;
        }
        #endregion
    }
}
