/*
 * Finds earlier traces for the XmlSerializer constructor whose parameters match the two signature
 * constants. It checks the serializer instance and the parameter count. It then looks up the
 * serializer type argument and the extra types array in the thread's trace map, returning null
 * when nothing applies.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
    public class XmlSerializerTraceLookup : ITraceLookup
    {
        public const string NetStandardSignature =
            "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";

        public const string NetFrameworkSignature =
            "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";
        
        private static readonly ILogger Logger = NLogManager.CreateLogger("XmlSerializerTraceLookup");

        private readonly IThreadDataContainer _threadDataContainer;

        public XmlSerializerTraceLookup(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            IList<Type> extraTypes = null;
            // Compares the exact runtime type name, so a subclass of XmlSerializer returns null
            // here.
            if (context.ThisObject?.GetType().FullName != "System.Xml.Serialization.XmlSerializer")
            {
                return null;
            }

            // Six parameters match NetStandardSignature and seven match NetFrameworkSignature;
            // both put the Type argument at index 0 and the Type array at index 2.
            switch (context.ParamArray.Length)
            {
                // net standard
                case 6:
                // net framework
                case 7:
                    // A Type array passes this cast because arrays implement IList of their
                    // element type.
                    extraTypes = context.ParamArray[2] as IList<Type>;
                    if (extraTypes != null)
                    {
                        return LookupTypeParameters(context.ParamArray[0], extraTypes);
                    }
                    break;
            }

            // Reached for any other parameter count, and also for six or seven when the extra
            // types argument is null.
            Logger.Warn($"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
            return null;
        }

        /// <summary>
        /// Mirrors the lookup logic from FromXmlChild.FromObject.
        /// Responsible for finding the most accurate trace pairs so agent can actively check for violation
        /// </summary>
        private TrackingContext LookupTypeParameters(object typeParameter, IList<Type> knownTypes)
        {
            Type extraType = null;
            AssessTrace traceToAdd;
            TrackingContext contextToReturn = null;

            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            var traceMap = assessContext?.TraceMap;
            // Without a current assess context or trace map there is nothing to look up, so this
            // returns null.
            if (traceMap == null)
            {
                return contextToReturn;
            }

            // The trace map is keyed by object, so the Type argument itself is looked up; a hit is
            // recorded for the default parameter.
            if (traceMap.TryGetValue(typeParameter, out traceToAdd))
            {
                contextToReturn = new TrackingContext();
                contextToReturn.AddTraceForParameter(traceToAdd);
            }

            // Ends at the end of the list, or at the first extra type that has a trace.
            for (int i = 0; ; i++)
            {
                if (knownTypes != null && i < knownTypes.Count)
                {
                    extraType = knownTypes[i];
                }
                else
                {
                    break;
                }

                if (traceMap.TryGetValue(extraType, out traceToAdd))
                {
                    if (contextToReturn == null)
                    {
                        contextToReturn = new TrackingContext();
                    }
                    // Recorded for parameter index 2, the extra types argument; the break after it
                    // means only the first traced extra type is added.
                    contextToReturn.AddTraceForParameter(traceToAdd, 2);
                    break;
                }
            }
            return contextToReturn;
        }
    }
}
