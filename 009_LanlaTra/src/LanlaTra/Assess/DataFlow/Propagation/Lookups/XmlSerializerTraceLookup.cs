/*
 * Finds earlier taint traces for the arguments of an XmlSerializer constructor so propagation can
 * continue from them. GetPreviousTraces checks that the instance's runtime type is XmlSerializer
 * and that the argument count matches one of the two constructor signatures. It then hands the
 * root type argument (index 0) and the extra types argument (index 2) to LookUp. LookUp queries
 * the assess context's shared TraceMap and gathers any hits into a TrackingContext keyed by
 * parameter index, returning null when nothing is traced.
 */
using System;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Propagation.Lookups
{
    /// <summary>
    /// TraceLookup implementation for: `System.Xml.Serialization.XmlSerializer..ctor`
    /// </summary>
    public class XmlSerializerTraceLookup : ITraceLookup
    {
        /// <summary>
        /// The .NET Standard signature
        /// </summary>
        public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";

        /// <summary>
        /// the .NET Framework signature
        /// </summary>
        public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";
        private readonly IAssessContext assessContext;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="assessContext">the AssessContext</param>
        public XmlSerializerTraceLookup(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        /// <summary>
        /// Look up the traces if we are instantiating an <see cref="System.Xml.Serialization.XmlSerializer"/>
        /// </summary>
        /// <param name="context">the instantiation context</param>
        /// <param name="sources">the data pointers</param>
        /// <returns>a trace context if it is legit, otherwise null</returns>
        public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
        {
            TrackingContext ret = null;
            if (context.ThisObject.GetType().FullName == "System.Xml.Serialization.XmlSerializer")
            {
                // Six arguments match NetStandardSignature and seven match NetFrameworkSignature;
                // in both, index 2 holds the Type[] of extra types, which passes the cast to
                // IList<Type>.
                if (context.ParamArray.Length == 6 || context.ParamArray.Length == 7)
                {
                    // Types
                    var list = context.ParamArray[2] as IList<Type>;
                    if (list != null)
                    {
                        return this.LookUp(context.ParamArray[0], list);
                    }
                }

                // Reached when the argument count is neither 6 nor 7, or when argument 2 is not an
                // IList<Type> (for example a null array); the lookup then yields null.
                Logging.LogWarning(string.Format("Encountered unexpected parameter data during trace lookup. Found {0} parameters.", context.ParamArray.Length));
            }

            return ret;
        }

        private TrackingContext LookUp(object rootObject, IList<Type> types)
        {
            TrackingContext ret = null;
            AssessTrace trace;
            // A trace found on the root type is recorded against parameter 0.
            if (this.assessContext.TraceMap.TryGetValue(rootObject, out trace))
            {
                ret = new TrackingContext();
                ret.AddTraceForParameter(trace, 0);
            }

            // Only the first extra type that has a trace is recorded, against parameter 2; for
            // types [A, B, C] where B and C are traced, only B's trace is added.
            for (var i = 0; i < types.Count; i++)
            {
                AssessTrace rootNameTrace;
                if (this.assessContext.TraceMap.TryGetValue(types[i], out rootNameTrace))
                {
                    // The TrackingContext is created lazily, so it stays null when neither the
                    // root type nor any extra type has a trace.
                    if (ret == null)
                    {
                        ret = new TrackingContext();
                    }

                    ret.AddTraceForParameter(rootNameTrace, 2);
                    break;
                }
            }

            return ret;
        }
    }
}
