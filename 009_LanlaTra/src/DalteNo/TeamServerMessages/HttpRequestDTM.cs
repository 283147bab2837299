/*
 * Models one HTTP request for both protobuf and data-contract serialization. The parsing
 * constructor splits an absolute URI into port, scheme, path and query string and creates empty
 * parameter and header maps. AddParameters and AddHeader feed the shared AddValue, which splits
 * comma-separated values and merges them under a name. NormalizedUri is computed from Uri on first
 * read and cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ProtoBuf;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    [Serializable]
	[ProtoContract]
    [DataContract]
    public class HttpRequestDTM
    {
        public HttpRequestDTM()
        {
        }

        public HttpRequestDTM(string absoluteUri, string requestMethod, string requestVersion)
        {
            Uri u = new Uri(absoluteUri);
            Method = requestMethod;
            Port = u.Port;
            Protocol = u.Scheme;
            Version = requestVersion;
            Uri = u.LocalPath;
            Parameters = new Dictionary<string, List<string>>();
            Headers = new Dictionary<string, List<string>>();
            // Uri.Query keeps its leading '?', which is stripped here; an empty query or a bare
            // "?" both give "".
            if (u.Query.Length > 1)
                Querystring = u.Query.Substring(1);
            else
                Querystring = "";
        }

        /// <summary>
        /// Separator used by AddValue to split multi-valued entries.
        /// </summary>
        private readonly char[] COMMA = new char[] { ',' };


        [ProtoMember(11)]
        [IgnoreDataMember]
        private string _normalizedUri = null;

        [DataMember(Name = "parameters")]
        [ProtoMember(1)]
        public Dictionary<string, List<string>> Parameters { get; set; }

        [DataMember(Name = "headers")]
        [ProtoMember(2)]
        public Dictionary<string, List<string>> Headers { get; set; }

        [DataMember(Name = "body")]
        [ProtoMember(3)]
        public string Body { get; set; }

        [DataMember(Name = "method")]
        [ProtoMember(4)]
        public string Method { get; set; }

        [DataMember(Name = "port")]
        [ProtoMember(5)]
        public int Port { get; set; }

        [DataMember(Name = "protocol")]
        [ProtoMember(6)]
        public string Protocol { get; set; }

        [DataMember(Name = "version")]
        [ProtoMember(7)]
        public string Version { get; set; }

        [DataMember(Name = "uri")]
        [ProtoMember(8)]
        public string Uri { get; set; }

        [DataMember(Name = "queryString")]
        [ProtoMember(9)]
        public string Querystring { get; set; }

        /// <summary>
        /// IsRequired makes protobuf-net write the value even when it is the default; JSON output
        /// leaves it out.
        /// </summary>
        [IgnoreDataMember]
        [ProtoMember(10, IsRequired = true)]
        public AspNetFramework Framework { get; set; }

        [DataMember(Name = "normalizedUri")]
        [ProtoMember(12)]
        public string NormalizedUri {
            get {
                // Computed from Uri only on the first read and then cached, so later changes to
                // Uri don't alter it unless the setter is used.
                if (_normalizedUri == null)
                {
                    _normalizedUri = UrlUtil.NormalizeURI(Uri);
                }

                return _normalizedUri;
            }
            set { _normalizedUri = value; }
        }

        [DataMember(Name = "contextPath")]
        [ProtoMember(13)]
        public string ContextPath { get; set; }

        [DataMember(Name = "serverVersionInfo")]
        [ProtoMember(14)]
        public string ServerVersionInfo { get; set; }

        /// <summary>
        /// Carries neither a DataMember nor a ProtoMember attribute, so it stays in memory only.
        /// </summary>
        [IgnoreDataMember]
        public string ObservedRouteSignature { get; set; }

        public List<string> AddParameters(string name, string val)
        {
            return AddValue(Parameters, name, val);
        }

        public void AddHeader(string name, string val)
        {
            AddValue(Headers, name, val);
        }

        /// <summary>
        /// A null or empty name adds nothing and returns null. The collection must already exist,
        /// which the parsing constructor ensures.
        /// </summary>
        private List<string> AddValue(Dictionary<string, List<string>> collection, string name, string val)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            List<string> values = new List<string>();
            // Splits without trimming and drops empty pieces: "a, b" gives ["a"," b"], "a,,b"
            // gives ["a","b"], and "," gives an empty list that is still stored.
            if (val.Contains(","))
            {
                string[] splitValues = val.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);
                foreach (string splitValue in splitValues)
                {
                    values.Add(splitValue);
                }
            }
            else
            {
                values.Add(val);
            }

            List<string> existingValues;
            if (collection.TryGetValue(name, out existingValues))
            {
                // For a known name the new values are appended to the stored list, and the
                // returned list is the fresh one, not the stored list.
                existingValues.AddRange(values);
            }
            else
            {
                collection.Add(name, values);
            }

            return values;
        }
    }
}
