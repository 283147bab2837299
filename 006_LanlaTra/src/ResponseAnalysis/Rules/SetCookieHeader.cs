using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;

namespace LanlaTra.ResponseAnalysis.Rules
{
    /// <summary>
    /// This represents a set-cookie header that has a cookie.
    /// </summary>
    public class SetCookieHeader
    {
        public TelrarioHttpHeader Header { get; }
        public List<NameValuePair> Cookies { get; }

        /// <summary>
        /// Cookies starts empty. GetAllCookies adds this object to its result only after at least
        /// one cookie has been added.
        /// </summary>
        public SetCookieHeader(TelrarioHttpHeader header)
        {
            Header = header;
            Cookies = new List<NameValuePair>();
        }
    }
}
