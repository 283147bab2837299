/*
 * Plain data holder for a captured object's value, hash code and flags.
 */
namespace LanlaTra.Model.EventCapture
{
    public class SensorClrObject
    {
        public bool Tracked { get; set; }

        public int HashCode { get; set; }

        public string Value { get; set; }

        public bool NeedsHashCodeAppended { get; set; }
    }
}
