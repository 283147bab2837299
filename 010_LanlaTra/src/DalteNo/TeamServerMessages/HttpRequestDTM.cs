using DalteNo.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DalteNo.TeamServerMessages {
    /// <summary>
    /// This is a DTM class.
    /// 
    /// Normally, the class code would be equivalent across .Net, Java, Ruby, PHP, and NodeJS.
    /// E.g. UpdateHttpRequest.java should look *exactly* like UpdateHttpRequest.cs, if there
    /// were no language specific code sections.
    /// 
    /// It is OK to have helper objects and functions.
    /// </summary>
    [DataContract]
    [Serializable]
    public class HttpRequestDTM {

        /// <summary>
        /// Understand what body means before adding this method.  Body might have been
        /// any arbitrary textual parameter upon doPost.
        /// </summary>
        [DataMember(Name = "body")]
        public string Body { get; set; }

        /// <summary>
        /// The HTTP verb exactly as passed to the constructor; it is never upper-cased or checked.
        /// </summary>
        [DataMember(Name = "method")]
        public string Method { get; set; }

        /// <summary>
        /// With the constructor, the default port for the scheme fills this in when the URI gives
        /// none, e.g. 443 for https.
        /// </summary>
        [DataMember(Name = "port")]
        public int Port { get; set; }

        [DataMember(Name = "protocol")]
        public string Protocol { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        /// <summary>
        /// The constructor stores the decoded local path only, so host, port and query are not part
        /// of this value.
        /// </summary>
        [DataMember(Name = "uri")]
        public string Uri { get; set; }

        /// <summary>
        /// Example:
        /// 
        /// HTTP Header is:  a=1&b=2&c=3  would put results in three (Key, Value) pairs:
        /// * ("a", "1")
        /// * ("b", "2")
        /// * ("c", "3")
        /// </summary>
        [DataMember(Name = "queryString")]
        public string Querystring { get; set; }

        /// <summary>
        /// Stays null until StandardNormalizedUri is first read or set.
        /// </summary>
        [IgnoreDataMember]
        private string _normalizedUriCache = null;

        /// <summary>
        /// URI, with sanitized params, and normalized to out of seen order alphabetical. Cached for subsequent calls. 
        /// </summary>
        [DataMember(Name = "standardNormalizedUri"), JsonProperty]
        public string StandardNormalizedUri {
            get {
                // Computed only on first read. Changing Uri afterwards does not refresh it,
                // because only a null cache triggers normalization.
                return _normalizedUriCache ?? (_normalizedUriCache = UrlUtil.NormalizeURI(Uri));
            }
            set {
                // Assigning null clears the cache, so the next read normalizes Uri again.
                _normalizedUriCache = value;
            }
        }

        /// <summary>
        /// Like the JavaScript.  Does not have to have a slash
        /// </summary>
        [DataMember(Name = "contextPath")]
        public string ContextPath { get; set; }

        /// <summary>
        /// e.g. "tomcat/8.5.2"
        /// </summary>
        [DataMember(Name = "serverVersionInfo")]
        public string ServerVersionInfo { get; set; }

        /// <summary>
        /// Parameters are arbitrary text, and could arrive in any order.
        /// Thus they must be sorted alphabetically.  We encapsulate that
        /// behavior and change the objects within.
        /// </summary>
        [DataMember(Name = "parameters")]
        public Dictionary<string, List<string>> Parameters { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Headers are assumed to arrive in Alphabetical order.  However,
        /// Header values can parameters with sub-parameters.  We need to wrap 
        /// the assumed alphabetical order with a call to setParameters(name, value) that
        /// accumulates and alphabetize the sub-parameters.
        /// 
        /// Do not access this value directly.  Use setParameters()
        /// 
        /// I apologize for the confusing code.  The agent currently doesn't use this
        /// and it is used heavily in the TeamServer and its tests..
        /// </summary>
        [DataMember(Name = "headers")]
        public Dictionary<string, List<string>> Headers { get; set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Kept local to this process and not sent with the message.
        /// </summary>
        [IgnoreDataMember]
        public string ObservedRouteSignature { get; set; }

        /// <summary>
        /// Default empty constructor of an HttpRequest
        /// </summary>
        public HttpRequestDTM() {
        }

        /// <summary>
        /// Constructor of an HttpRequest
        /// </summary>
        /// <param name="absoluteUri">http://HOST/PATH-SEGMENTS?QUERY-STRING, e.g. http://localhost:8080/webApp?q=search+keywords</param>
        /// <param name="requestMethod">The method used within the HTTP request, e.g. GET, PUT, POST, etc.</param>
        /// <param name="requestVersion"></param>
        public HttpRequestDTM(string absoluteUri, string requestMethod, string requestVersion) {
            // Throws if absoluteUri is not absolute, e.g. "/app?q=1", so the caller must supply
            // scheme and host.
            var uri = new Uri(absoluteUri);
            Method = requestMethod;
            Port = uri.Port;
            Protocol = uri.Scheme;
            Version = requestVersion;
            Uri = uri.LocalPath;
            // Example: "?q=search+keywords" becomes "q=search+keywords".
            Querystring = (uri.Query.Length > 1) ? uri.Query.Substring(1) : "";
        }


        /// <summary>
        /// Kept in a field so the separator array is not rebuilt on every split.
        /// </summary>
        private readonly char[] _comma = new char[] { ',' };

        /// <summary>
        /// This API wraps that "arrival in sorted order" assumption. Any call to
        /// getParameters  will return alphabetical order, even if the underlying name
        /// value pairs (stored in this.headers), would not otherwise be alphabetical.
        ///
        /// Use this API to add things into the header.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public List<string> AddParameters(string name, string val) {
            // Returns only the values added by this call, or null when name is null or empty.
            return AddDictItem(Parameters, name, val);
        }

        /// <summary>
        /// Given parameters from the HTTP request, and a candidate parameter name value pair, add
        /// the object, maintaining sort order, and possibly sorting monster sub-parameters.
        /// </summary>
        /// <param name="name">a: </param>
        /// <param name="val">1</param>
        public void AddHeader(string name, string val) {
            // Values for a header name already present are appended to the existing list, not
            // replaced.
            AddDictItem(Headers, name, val);
        }

        private List<string> AddDictItem(IDictionary<string, List<string>> dict, string name, string val) {
            // Null or empty names are dropped quietly; the second test is already covered by the
            // first.
            if (string.IsNullOrEmpty(name) || name == null) {
                return null;
            }
            var vals = new List<string>();
            // val must not be null, because Contains would throw here.
            if (val.Contains(",")) {
                // Values split on commas keep their surrounding spaces, and empty pieces are
                // dropped. Example: "a, b,,c" gives "a", " b", "c".
                var spl = val.Split(_comma, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < spl.Length; i++) {
                    var s = spl[i];
                    vals.Add(s);
                }
            }
            else {
                vals.Add(val);
            }
            // Repeated names build up values in the order they arrive; nothing here sorts them.
            if (dict.TryGetValue(name, out List<string> values)) {
                values.AddRange(vals);
            }
            else {
                dict.Add(name, vals);
            }
            return vals;
        }
    }
}
