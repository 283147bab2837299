/*
 * Read-only assess rule details: method signature, event type, and text descriptions of the event
 * type, source and target.
 */
using DalteNo.Model;

namespace LanlaTra.Instrumentation.Policy
{
    public interface IAssessRuleInfo
    {
        string MethodSignature { get; }

        SensorEventType AssessEventType { get; }

        string AssessEventTypeDescription { get; }

        string AssessSourceDescription { get; }

        string AssessTargetDescription { get; }
    }
}
