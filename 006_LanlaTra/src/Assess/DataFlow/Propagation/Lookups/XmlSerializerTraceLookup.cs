/*
 * Finds earlier traces for an XmlSerializer constructor call by looking up the serialized Type and
 * its extra known types in the shared TraceMap. A Type's trace is recorded as parameter 0, and the
 * first known type that has a trace is recorded as parameter 2. The result is null when nothing is
 * tracked or the call does not look like the expected constructor.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class XmlSerializerTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Six-parameter form; its ParamArray has six entries.
        /// </summary>
        public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";
        /// <summary>
        /// The same constructor with an extra Evidence parameter, which gives seven entries.
        /// </summary>
        public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";

        private readonly IAssessContext _assessContext;

        public XmlSerializerTraceLookup(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        #region Implementation of ITraceLookup

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            // Compares the exact runtime type name, so instances of derived serializer types are
            // not handled here.
            if (context.ThisObject.GetType().FullName == "System.Xml.Serialization.XmlSerializer")
            {
                // Constructor has extra params in .NET Framework
                if (context.ParamArray.Length == 6 || context.ParamArray.Length == 7)
                {
                    // Position 2 is the Type[] argument; an array of Type matches IList<Type>.
                    var span = context.ParamArray[2];
                    if (span is IList<Type> knownTypes)
                    {
                        // Position 0 is the Type being serialized.
                        return LookupTypeParameters(context.ParamArray[0], knownTypes);
                    }
                }
                // Also reached when the count matches but position 2 is not an IList<Type>, such
                // as null.
                Logging.LogWarning($"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
            }

            return null;
        }

        private TrackingContext LookupTypeParameters(object typeParameter, IList<Type> knownTypes)
        {
            TrackingContext tracking = null;

            // A trace on the Type object itself is tracked as coming from parameter 0.
            if (_assessContext.TraceMap.TryGetValue(typeParameter, out var trace))
            {
                tracking = new TrackingContext();
                tracking.AddTraceForParameter(trace, 0);
            }

            // Stops at the first known type that has a trace; later known types are not added even
            // if tracked.
            for (var i = 0; i < knownTypes.Count; i++)
            {
                var knownType = knownTypes[i];
                if (_assessContext.TraceMap.TryGetValue(knownType, out var paramTrace))
                {
                    if (tracking == null)
                    {
                        tracking = new TrackingContext();
                    }
                    tracking.AddTraceForParameter(paramTrace, 2);
                    break;
                }
            }

            // Null when neither the main Type nor any known type has a trace.
            return tracking;
        }
        #endregion
    }
}
