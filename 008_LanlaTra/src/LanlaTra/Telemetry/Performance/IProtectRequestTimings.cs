/*
 * Declares a pair of calls that bracket a protect request, BeginRequest and EndRequest, each of
 * which receives the request's ProtectInfo.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Errors;
using LanlaTra.Logging;
using LanlaTra.Product.Protect;
using LanlaTra.Utilities;

namespace LanlaTra.Telemetry.Performance
{
    public interface IProtectRequestTimings
    {
        void BeginRequest(ProtectInfo protectInfo);
        void EndRequest(ProtectInfo protectInfo);
    }
}
