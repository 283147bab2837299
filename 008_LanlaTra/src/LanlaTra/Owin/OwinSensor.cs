// Written from its only caller: TypeDiscoveryContainer maps IOwinSensor to OwinSensor as a fallback default.
// Nothing calls a member of either, so neither has one.
namespace LanlaTra.Owin
{
    public interface IOwinSensor
    {
    }

    public class OwinSensor : IOwinSensor
    {
    }
}
