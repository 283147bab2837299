/*
 * Finds earlier traces for the XmlSerializer constructors whose two signatures the lookup factory
 * matches. It takes the serialized Type at parameter 0 and the extra types list at parameter 2,
 * looks both up in the current request's trace map, and returns a tracking context linking any
 * hits to those parameter positions. It returns null when the instance is not exactly an
 * XmlSerializer, the argument count is neither six nor seven, index 2 is not a Type list, there is
 * no assess context, or nothing matches.
 */
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Lookups
{
    public class XmlSerializerTraceLookup : ITraceLookup
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlSerializerTraceLookup));
        public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";
        public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";
        private readonly IThreadDataContainer _threadDataContainer;

        public XmlSerializerTraceLookup(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <inheritdoc />
        public TrackingContext GetPreviousTraces(ref DataflowContext context, DataPointer[] sources)
        {
            IList<Type> knownTypes = null;
            // Compares the runtime type's full name, so a null instance or a subclass of
            // XmlSerializer ends the lookup.
            if (context.ThisObject?.GetType().FullName != "System.Xml.Serialization.XmlSerializer")
            {
                return null;
            }

            // Both the six- and seven-argument signatures put the Type[] at index 2; an array of
            // Type satisfies IList<Type>, while a null argument leaves knownTypes null and falls
            // through to the warning.
            if (context.ParamArray.Length == 6)
            {
                knownTypes = context.ParamArray[2] as IList<Type>;
            }
            else if (context.ParamArray.Length == 7)
            {
                knownTypes = context.ParamArray[2] as IList<Type>;
            }
            else
            {
                Logger.Warn($@"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
                return null;
            }

            if (knownTypes != null)
            {
                return LookupTypeParameters(context.ParamArray[0], knownTypes);
            }

            Logger.Warn($@"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
            return null;
        }

        private TrackingContext LookupTypeParameters(object typeParameter, IList<Type> knownTypes)
        {
            TrackingContext trackingContext = null;
            var traceMap = _threadDataContainer.ThreadData.AssessContext?.TraceMap;
            if (traceMap != null)
            {
                if (traceMap.TryGetValue(typeParameter, out var trace))
                {
                    trackingContext = new TrackingContext();
                    trackingContext.AddTraceForParameter(trace, 0);
                }

                // Only the first known type with a trace is recorded, against parameter 2; for
                // known types A, B, C with B and C traced, only B's trace is added.
                for (var i = 0; i < knownTypes.Count; i++)
                {
                    var knownType = knownTypes[i];
                    if (!traceMap.TryGetValue(knownType, out var serializerTrace))
                    {
                        continue;
                    }

                    if (trackingContext == null)
                    {
                        trackingContext = new TrackingContext();
                    }

                    trackingContext.AddTraceForParameter(serializerTrace, 2);
                    break;
                }
            }

            return trackingContext;
        }
    }
}
