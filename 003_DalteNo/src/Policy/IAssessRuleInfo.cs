/*
 * Read-only description of an assess rule: method signature, event type, source and target text.
 */
using DalteNo.Model;
namespace DalteNo.Policy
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
