/*
 * Pairs one Set-Cookie response header with name/value pairs. The list starts empty and is exposed
 * as the same mutable instance, so callers add pairs to it. The cookie watchers read each pair's
 * name and value and use Header as evidence.
 */
namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    using DalteNo.SensorsMessages;
    using DalteNo.TeamServerMessages;
    using System.Collections.Generic;

    public class SetCookieHeader
    {
        private readonly TelrarioHttpHeader _header;
        private readonly List<NameValuePair> _cookies;

        public TelrarioHttpHeader Header
        {
            get { return this._header; }
        }

        public List<NameValuePair> Cookies
        {
            get { return this._cookies; }
        }

        public SetCookieHeader(TelrarioHttpHeader header)
        {
            this._header = header;
            this._cookies = new List<NameValuePair>();
        }
    }
}
