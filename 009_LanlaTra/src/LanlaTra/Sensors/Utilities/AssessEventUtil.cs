/*
 * Decides whether an assess event's input origin is fully identified: cookie, header, parameter
 * and server-variable origins need a non-empty source name, and UNKNOWN never counts.
 */
using LanlaTra.Model.Trace;
using DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Sensors.Utilities
{
    public static class AssessEventUtil
    {
        public static bool IsCompleteSource(AssessEvent evt)
        {
            switch (evt.InputOriginSourceType)
            {
                case InputOriginSourceType.COOKIE:
                case InputOriginSourceType.COOKIE_KEY:
                case InputOriginSourceType.HEADER:
                case InputOriginSourceType.HEADER_KEY:
                case InputOriginSourceType.PARAMETER:
                case InputOriginSourceType.PARAMETER_KEY:
                case InputOriginSourceType.SERVER_VARIABLE:
                {
                    return !string.IsNullOrEmpty(evt.InputOriginSourceName);
                }
                case InputOriginSourceType.UNKNOWN:
                {
                    return false;
                }
            }

            // Any origin type not named in the switch is complete without a name.
            return true;
        }
    }
}
