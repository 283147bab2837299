/*
 * Finds earlier traces for XmlSerializer constructor calls. It first checks that the instance's
 * runtime type is exactly XmlSerializer. It then reads the known-types argument at position 2,
 * which both supported overloads put in the same place. It reports a trace for the root type
 * argument and for at most one traced known type. Unexpected argument shapes are logged as
 * warnings and produce null instead of an exception.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    public class XmlSerializerTraceLookup : ITraceLookup
    {
        /// <summary>
        /// Six parameters; the Framework overload below adds Evidence as a seventh, which is why
        /// both 6 and 7 argument counts are accepted later.
        /// </summary>
        public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";

        public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";

        private static readonly ILogger Logger = NLogManager.CreateLogger("XmlSerializerTraceLookup");

        private readonly IAssessContext _assessContext;

        public XmlSerializerTraceLookup(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            // Full-name comparison means a class derived from XmlSerializer does not match, and
            // its calls get null.
            if (!context.ThisObject.GetType().FullName.Equals("System.Xml.Serialization.XmlSerializer"))
            {
                return null;
            }

            IList<Type> list;
            switch (context.ParamArray.Length)
            {
                case 6:
                case 7:
                    // Position 2 holds the Type[] in both overloads; an array passes the
                    // IList<Type> cast. A null argument also yields null here and takes the
                    // warning path, even if argument 0 is traced.
                    list = context.ParamArray[2] as IList<Type>;
                    break;
                default:
                    list = null;
                    break;
            }

            if (list == null)
            {
                Logger.Warn($"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
                return null;
            }

            // Argument 0 is the root Type passed to the constructor.
            return LookupTypeParameters(context.ParamArray[0], list);
        }

        /// <summary>
        /// Builds the result in parameter slots: slot 0 for the root type and slot 2 for the known
        /// types.
        /// </summary>
        private TrackingContext LookupTypeParameters(object typeParameter, IList<Type> knownTypes)
        {
            TrackingContext trackingContext = null;
            if (_assessContext.TraceMap.TryGetValue(typeParameter, out var value))
            {
                trackingContext = new TrackingContext();
                trackingContext.AddTraceForParameter(value, 0);
            }

            // Scans the known types in order. With types [A, B, C] where only B and C are traced,
            // only B's trace is recorded.
            for (var i = 0; i < knownTypes.Count; i++)
            {
                Type key = knownTypes[i];
                if (!_assessContext.TraceMap.TryGetValue(key, out var value2))
                {
                    continue;
                }

                if (trackingContext == null)
                {
                    trackingContext = new TrackingContext();
                }

                // Every known-type hit is recorded under index 2, the array's parameter position,
                // not under its position in the list.
                trackingContext.AddTraceForParameter(value2, 2);
                // Stops after the first traced entry, so at most one known-type trace is added.
                break;
            }

            return trackingContext;
        }
    }
}
