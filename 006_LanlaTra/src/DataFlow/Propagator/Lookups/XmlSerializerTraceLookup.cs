/*
 * Adds the traces of the extra types passed to an XmlSerializer constructor to the tracking
 * context, then always defers to the normal lookup. Only the six- and seven-argument constructor
 * shapes are inspected; any other argument count only logs a warning before the base lookup runs.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Utilities;
using LanlaTra.DataFlow;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.DataFlow.Propagator.Lookups
{
    /// <summary>
    /// Required to look up extra-type-info for tracking purposes
    /// </summary>
    public class XmlSerializerTraceLookup : NormalTraceLookup
    {
        /// <summary>
        /// The two signatures differ only by a trailing Evidence parameter, which gives the six and
        /// seven argument counts tested below.
        /// </summary>
        public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";
        public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";

        public override bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext)
        {
            // An exact full-name match, so a subclass of XmlSerializer skips the extra-type step.
            if (context.ThisObject.GetType().FullName == "System.Xml.Serialization.XmlSerializer")
            {
                // Index 2 is the Type[] argument in both signatures; an array matches IList<Type>,
                // while a null there fails the pattern and ends in the warning.
                if ((context.ParamArray.Length == 6 || context.ParamArray.Length == 7) && context.ParamArray[2] is IList<Type> types)
                {
                    for (var i = 0; i < types.Count; i++)
                    {
                        var type = types[i];
                        // Types without a recorded trace are skipped; each hit adds its trace and
                        // marks parameter 2 as tracked.
                        if (assessContext.TraceMap.TryGetValue(type, out AssessTrace trace))
                        {
                            tracking.AddTrace(trace);
                            tracking.AddTrackedParameter(2);
                        }
                    }
                }
                else
                {
                    Logging.LogWarning($"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
                }
            }

            return base.GetPreviousTraces(sources, ref context, ref tracking, assessContext);
        }
    }
}
