using LanlaTra.Instrumentation;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Xxe.DtdAllowedDetectors
{
    /// <summary>
    /// For XmlReader factory methods whose settings no detector can read: DTDs are never reported
    /// as allowed, so the trigger only propagates the input's taint onto the returned reader.
    /// </summary>
    public class AlwaysFalseDtdDetector : IDtdAllowedDetector
    {
        public bool IsXxeAllowed(ref DataflowContext context) => false;
    }
}
