/*
 * Marks the begin and end of a Protect request, both given its ProtectInfo.
 */
using LanlaTra.Product.Protect;

namespace LanlaTra.Telemetry.Performance
{
    public interface IProtectRequestTimings
    {
        void BeginRequest(ProtectInfo protectInfo);
        void EndRequest(ProtectInfo protectInfo);
    }
}
