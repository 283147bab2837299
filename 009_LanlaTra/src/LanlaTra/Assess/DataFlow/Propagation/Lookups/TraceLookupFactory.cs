using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    /// <summary>
    /// An factory that knows which ITraceLookup should be used for a given Rule
    /// </summary>
    public class TraceLookupFactory : ITraceLookupFactory
    {
        /// <summary>
        /// One instance of each lookup is built up front and handed out for every rule, so lookups
        /// must not keep per-call state.
        /// </summary>
        private readonly ITraceLookup normalTraceLookup;
        private readonly ITraceLookup stringArrayTraceLookup;
        private readonly ITraceLookup stringBuilderTraceLookup;
        private readonly ITraceLookup xmlSerializerTraceLookup;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="assessContext">the AssessContext</param>
        public TraceLookupFactory(IAssessContext assessContext)
        {
            this.normalTraceLookup = new NormalTraceLookup(assessContext);
            this.stringArrayTraceLookup = new StringArrayTraceLookup(assessContext);
            this.stringBuilderTraceLookup = new StringBuilderTraceLookup(assessContext);
            this.xmlSerializerTraceLookup = new XmlSerializerTraceLookup(assessContext);
        }

        /// <summary>
        /// Create the appropriate ITraceLookup for this Rule
        /// </summary>
        /// <param name="rule">the incoming rule</param>
        /// <returns>the appropriately derived ITraceLookup</returns>
        public ITraceLookup Create(PropagatorRule rule)
        {
            // Factory method to return the correct TraceLookup based on the incoming Rule.
            if (rule.HasSourceOfType("System.String[]"))
            {
                return this.stringArrayTraceLookup;
            }
            else if (rule.SigInfo.ClassType == "System.Text.StringBuilder")
            {
                if (rule.SigInfo.MethodName == "Append" ||
                    rule.SigInfo.MethodName == "Insert")
                {
                    return stringBuilderTraceLookup;
                }
            }

            // Compared as exact strings, so any other XmlSerializer constructor overload gets the
            // normal lookup.
            if (rule.MethodSignature == XmlSerializerTraceLookup.NetStandardSignature ||
                rule.MethodSignature == XmlSerializerTraceLookup.NetFrameworkSignature)
            {
                return this.xmlSerializerTraceLookup;
            }

            return this.normalTraceLookup;
        }
    }
}
