/*
 * Adds a lookup of the extra-types argument of XmlSerializer constructors before running the
 * normal source lookup. When the instance is an XmlSerializer and the call has six or seven
 * arguments, each Type in the list at index 2 is looked up. Any traced type adds its trace and
 * marks parameter 2 as tracked. Other argument shapes log a warning and fall through to the base
 * lookup.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors.DataFlow.Propagator.Lookups
{
  /// <summary>
  /// Like the NormalTraceLookup, but can also lookup previous traces at parameter index 2 if the input object is an IList.
  /// </summary>
  public class XmlSerializerTraceLookup : NormalTraceLookup
  {
    /// <summary>
    /// Full signatures of the two constructor overloads; their argument counts, six and seven, are
    /// the ones accepted in GetPreviousTraces.
    /// </summary>
    public const string NetStandardSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String)";
    public const string NetFrameworkSignature = "void System.Xml.Serialization.XmlSerializer..ctor(System.Type,System.Xml.Serialization.XmlAttributeOverrides,System.Type[],System.Xml.Serialization.XmlRootAttribute,System.String,System.String,System.Security.Policy.Evidence)";

    public override bool GetPreviousTraces(DataPointer[] sources, ref DataFlowContext context, ref TrackingContext tracking, IAssessContext assessContext)
    {
      // The check compares the full type name, so a subclass of XmlSerializer skips the extra
      // lookup and gets only the base behaviour.
      if (context.ThisObject.GetType().FullName == "System.Xml.Serialization.XmlSerializer")
      {

        if (context.ParamArray.Length == 6 || context.ParamArray.Length == 7)
        {
          if (context.ParamArray[2] is IList<System.Type> types)
          {
            for (int i = 0; i < types.Count; i++)
            {
              var type = types[i];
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
        else
        {
          Logging.LogWarning($"Encountered unexpected parameter data during trace lookup. Found {context.ParamArray.Length} parameters.");
        }
      }

      // The base lookup runs in every case. Because its result checks only PreviousTraces, traces
      // found for the types alone make the lookup succeed.
      return base.GetPreviousTraces(sources, ref context, ref tracking, assessContext);
    }
  }
}
