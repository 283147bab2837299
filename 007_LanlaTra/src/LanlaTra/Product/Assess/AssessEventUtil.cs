namespace LanlaTra.Product.Assess
{
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Model.Trace;

    public static class AssessEventUtil
    {
        /// <summary>
        /// Validate if a source event is considered complete in terms of src/dest information.
        /// </summary>
        /// <param name="evt">An assess event</param>
        /// <returns>True if the event is considered complete</returns>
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
                    return !string.IsNullOrEmpty(evt.InputOriginSourceName);
                case InputOriginSourceType.UNKNOWN:
                    return false;
            }
            // Any other source type is treated as complete.
            return true;
        }
    }
}
