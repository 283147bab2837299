using System;
using System.ComponentModel;
using ProtoBuf;

namespace DalteNo.Policy
{
    /// <summary>
    /// Policy rule Info that Protect API reports to TeamServer
    /// </summary>
    public interface IAssessRuleInfo
    {
        /// <summary>
        /// Method signature being attached or instrumented e.g Execute(System.String query)
        /// This is used for the "Rule Name" in the check against server
        /// </summary>
        string MethodSignature { get; }

        /// <summary>
        /// What type of assessment rule will be run for this event e.g TAG or METHOD
        /// </summary>
        SensorEventType AssessEventType { get; }

        /// <summary>
        /// Description of the possible types of assessment from this rule e.g TAG, METHOD or PROPAGATED
        /// </summary>
        string AssessEventTypeDescription { get; }

        /// <summary>
        /// Description of what source we are attaching here
        /// </summary>
        string AssessSourceDescription { get; }

        /// <summary>
        /// Description of what target we are attaching here
        /// </summary>
        string AssessTargetDescription { get; }
    }
}
