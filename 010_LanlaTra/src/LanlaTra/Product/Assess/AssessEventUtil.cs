using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess
{
    public static class AssessEventUtil
    {
        /// <summary>
        /// Returns true if an <see cref="AssessEvent"/> has all data required for reporting to TeamServer.
        /// </summary>
        /// <param name="evt">The <see cref="AssessEvent"/> to categorize.</param>
        /// <returns>-true: the event has all source data.
        /// -false: the event is missing source data (for example, name).</returns>
        public static bool IsCompleteSource(AssessEvent evt)
        {
            // Source types that carry a key or name only count as complete once that name is set;
            // UNKNOWN never does, and every other type needs no name.
            switch (evt.InputOriginSourceType)
            {
                case InputOriginSourceType.COOKIE:
                case InputOriginSourceType.COOKIE_KEY:
                case InputOriginSourceType.HEADER:
                case InputOriginSourceType.HEADER_KEY:
                case InputOriginSourceType.PARAMETER:
                case InputOriginSourceType.PARAMETER_KEY:
                case InputOriginSourceType.SERVER_VARIABLE:
                    // Null and empty names are both treated as missing, so such events are not
                    // reportable.
                    return !string.IsNullOrEmpty(evt.InputOriginSourceName);
                case InputOriginSourceType.UNKNOWN:
                    return false;
                default:
                    return true;
            }
        }
    }
}
