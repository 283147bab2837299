/*
 * Decides whether an assess event names its input source fully enough. Keyed kinds such as
 * cookies, headers, parameters and server variables need a non-empty source name, UNKNOWN is never
 * complete, and every other kind counts as complete.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess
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
                    // A HEADER event with a null or empty name returns false; with a name it falls
                    // through to true.
                    if (string.IsNullOrEmpty(evt.InputOriginSourceName))
                    {
                        return false;
                    }
                    break;
                case InputOriginSourceType.UNKNOWN:
                    return false;
                default:
                    break;
            }
            
            return true;
        }
    }
}
