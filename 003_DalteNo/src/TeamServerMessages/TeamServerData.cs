using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Security;
using System.Text;
using System.Net;
using System.IO;

using ProtoBuf;

using DalteNo.Utilities;

/*
NOTES

Classes that are input to the constructor of Teamserver requests and findings need to be these classes.

Decorate classes that end up in XML documents with the [XmlIgnore] attribute if you don't want it serialized. 
*/


namespace DalteNo.TeamServerMessages
{
    #region FindingTeamServer
    [ProtoContract]
    [XmlRoot("finding", IsNullable = false)]
    public class FindingTeamServer
    {
        [ProtoBuf.ProtoMember(1)]
        [XmlIgnore]
        public string ApplicationName { get; set; }

        protected bool _hashCalculated = false;
        protected long _hash = 0;  // cached

        [ProtoBuf.ProtoMember(2)]
        [XmlElement("events", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public EventCollection events { get; set; }

        [ProtoBuf.ProtoMember(3)]
        [XmlElement("request", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public RequestTeamServer request { get; set; }


        [XmlElement("version", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Version { get; set; } = "3";

        [XmlElement("tags", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string tags { get; set; }

        [ProtoBuf.ProtoMember(4)]
        [XmlAttribute("ruleId")]
        public string ruleId { get; set; }

        [ProtoBuf.ProtoMember(5)]
        [XmlElement("props")]
        public FindingTracePropertyCollection PropertyCollection { get; set; }

        [ProtoBuf.ProtoMember(6)]
        [XmlElement("evidence")]
        public string Evidence { get; set; }

        [ProtoBuf.ProtoMember(7)]
        [XmlElement("routes")]
        public List<DalteNo.TeamServerMessages.Details.RouteBasedCoverageDTM> Routes { get; set; }

        public FindingTeamServer() { }

        public FindingTeamServer(string ruleId, string appTags)
        {
            this.ruleId = ruleId;
            this.tags = appTags;
        }

        public long CalculateHash()
        {
            if (!_hashCalculated)
            {
                string str = FindingHash.CreateHashSourceData(ruleId, ApplicationName, request, events, PropertyCollection);
                _hash = HashUtil.CalculateMD5Hash(str);
                _hashCalculated = true;
            }
            return _hash;
        }


        public byte[] GetXmlBytes()
        {
            XmlScrubFinding(this);
            XmlScrubRequest(request);

            if (events != null)
            {
                foreach (var e in events.Events)
                {
                    if (e.args == null)
                    {
                        e.args = _emtpyClrObjectArray;
                    }

                    if (e.taintRanges == null)
                    {
                        e.taintRanges = _emptyTaintRangeArray;
                    }
                }
            }

            XmlSerializer xmlSer = new XmlSerializer(typeof(FindingTeamServer));

            XmlSerializerNamespaces xmlSerializerNamespaces = new XmlSerializerNamespaces();
            xmlSerializerNamespaces.Add("", "");

            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Encoding = new UTF8Encoding(false);
            xmlWriterSettings.ConformanceLevel = ConformanceLevel.Document;

            using (MemoryStream memstream = new MemoryStream())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(memstream, xmlWriterSettings))
                {
                    xmlSer.Serialize(xmlWriter, this, xmlSerializerNamespaces);
                    return memstream.ToArray();
                }
            }
        }

        private static clrObject[] _emtpyClrObjectArray = new clrObject[0];
        private static TaintRange[] _emptyTaintRangeArray = new TaintRange[0];

        public static void XmlScrubFinding(FindingTeamServer finding)
        {
            if (!string.IsNullOrEmpty(finding.Evidence))
            {
                // The serializer escapes the markup characters itself; only characters XML cannot
                // hold are removed here.
                finding.Evidence = XmlUtils.RemoveInvalidXmlChars(finding.Evidence);
            }
        }

        static void XmlScrubRequest(RequestTeamServer request)
        {
            if (request == null)
                return;

            request.body = XmlUtils.RemoveInvalidXmlChars(request.body);
            request.qs = XmlUtils.RemoveInvalidXmlChars(request.qs);
            request.uri = XmlUtils.RemoveInvalidXmlChars(request.uri);
            if (request.headers != null)
            {
                foreach (var h in request.headers)
                {
                    h.name = XmlUtils.RemoveInvalidXmlChars(h.name);
                    h.value = XmlUtils.RemoveInvalidXmlChars(h.value);
                }
            }
            if (request.parametersAsDictionary != null)
            {
                Dictionary<string, List<string>> xmlSafe = new Dictionary<string, List<string>>();

                //replace dictionary values with escaped values

                foreach (KeyValuePair<string, List<string>> entry in request.parametersAsDictionary)
                {
                    string key = XmlUtils.RemoveInvalidXmlChars(entry.Key);

                    if (!xmlSafe.ContainsKey(key))
                    {
                        if (entry.Value == null)
                        {
                            xmlSafe.Add(key, null);
                        }
                        else
                        {
                            List<string> xmlSafeValues = new List<string>(entry.Value.Count);

                            foreach (var v in entry.Value)
                            {
                                xmlSafeValues.Add(XmlUtils.RemoveInvalidXmlChars(v));
                            }
                            xmlSafe.Add(key, xmlSafeValues);
                        }
                    }
                }

                request.parametersAsDictionary = xmlSafe;
            }
        }
    }

    [ProtoContract]
    public class FindingTracePropertyCollection : IXmlSerializable
    {
        public FindingTracePropertyCollection()
        {
            Properties = new List<FindingTraceProperty>();
        }

        [ProtoBuf.ProtoMember(1)]
        public List<FindingTraceProperty> Properties { get; set; }

        public void AddProperty(string key, string value)
        {
            if (Properties == null)
            {
                Properties = new List<FindingTraceProperty>();
            }

            Properties.Add(new FindingTraceProperty(key, value));
        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }

            reader.ReadStartElement();
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    this.AddProperty(reader.Name, reader.ReadElementContentAsString());
                }
                else
                {
                    reader.Read();
                }
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        /// <summary>
        /// Used when serializing the Findings messages.  RemoveInvalidXMLChars on key and value because XML 
        /// serialization of the clr objects in the events can be incorrect.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            if (Properties != null && Properties.Count > 0)
            {
                foreach (FindingTraceProperty key in Properties)
                {
                    if (!string.IsNullOrEmpty(key.Key) && !string.IsNullOrEmpty(key.Value))
                    {
                        string element = XmlUtils.RemoveInvalidXmlChars(key.Key);
                        writer.WriteStartElement(element);

                        string escapedText = SecurityElement.Escape(key.Value);
                        writer.WriteRaw(XmlUtils.RemoveInvalidXmlChars(escapedText));

                        writer.WriteEndElement();
                    }
                }
            }
        }
    }

    [ProtoContract]
    public class FindingTraceProperty
    {
        public FindingTraceProperty()
        {

        }

        public FindingTraceProperty(string key, string value)
        {
            this.Key = key;
            this.Value = value;
        }

        [ProtoBuf.ProtoMember(1)]
        public string Key { get; set; }

        [ProtoBuf.ProtoMember(2)]
        public string Value { get; set; }
    }
    #endregion FindingTeamServer

    #region RequestTeamServer
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [ProtoContract]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.17929")]
    public class RequestTeamServer
    {
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public Dictionary<string, List<string>> parametersAsDictionary { get; set; } = new Dictionary<string, List<string>>();
        private readonly char[] COMMA = new char[] { ',' };

        public RequestTeamServer() { }

        public RequestTeamServer(string absoluteUri, string requestMethod, string requestVersion)
        {
            Uri uri = new Uri(absoluteUri);
            this.method = requestMethod;
            this.port = uri.Port;
            this.protocol = uri.Scheme;
            this.version = requestVersion;
            this.uri = uri.LocalPath;
            if (uri.Query.Length > 1)
            {
                this.qs = uri.Query.Substring(1, uri.Query.Length - 1);
            }
            else
            {
                this.qs = "";
            }
        }

        [XmlArrayAttribute("parameters", IsNullable = false)]
        [XmlArrayItem("p", typeof(NameValuePair), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [ProtoBuf.ProtoMember(1)]
        public NameValuePair[] parameters
        {
            get
            {
                return GetDictAsNVArray(parametersAsDictionary);
            }
            set
            {
                parametersAsDictionary = new Dictionary<string, List<string>>();

                foreach (var item in value)
                {
                    AddDictItem(this.parametersAsDictionary, item.name, item.value);
                }
            }
        }

        private List<NameValuePair> _headers = new List<NameValuePair>();

        public void AddHeader(string name, string val)
        {
            _headers.Add(new NameValuePair(name, val));
        }

        public List<string> AddParameters(string name, string val)
        {
            return AddDictItem(this.parametersAsDictionary, name, val);
        }

        public void AddParameterSingle(string name, string val)
        {
            if (String.IsNullOrEmpty(name))
            {
                return;
            }

            List<string> valueStringList;
            if (parametersAsDictionary.TryGetValue(name, out valueStringList))
            {
                valueStringList.Add(val);
            }
            else
            {
                valueStringList = new List<string>();
                valueStringList.Add(val);
                parametersAsDictionary.Add(name, valueStringList);
            }
        }

        [XmlArray("headers")]
        [XmlArrayItem("h", typeof(NameValuePair), Form = System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable = false)]
        [ProtoBuf.ProtoMember(2)]
        public List<NameValuePair> headers
        {
            get
            {
                return _headers;
            }

            set
            {
                _headers = value;
            }
        }


        [XmlElement]
        [ProtoBuf.ProtoMember(3)]
        public string body { get; set; }


        [XmlAttribute]
        [ProtoBuf.ProtoMember(4)]
        public string method { get; set; }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(5)]
        public int port { get; set; }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(6)]
        public string protocol { get; set; }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(7)]
        public string version { get; set; }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(8)]
        public string uri { get; set; }

        [XmlIgnore]
        public string normalizedUri
        {
            get
            {
                if (_normalizedUri == null)
                {
                    _normalizedUri = UrlUtil.NormalizeURI(this.uri);
                }

                return _normalizedUri;
            }
        }

        [XmlAttribute]
        [ProtoBuf.ProtoMember(9)]
        public string qs { get; set; }


        [XmlAttribute]
        [ProtoBuf.ProtoMember(10, IsRequired = true)]
        public AspNetFramework framework { get; set; }

        [XmlIgnore]
        [ProtoBuf.ProtoMember(11)]
        public int contentLength { get; set; }

        private string _normalizedUri = null;

        public RequestTeamServer Clone()
        {
            return new RequestTeamServer
            {
                body = this.body,
                contentLength = this.contentLength,
                _headers = this._headers,
                method = this.method,
                parametersAsDictionary = new Dictionary<string, List<string>>(this.parametersAsDictionary),
                port = this.port,
                protocol = this.protocol,
                qs = this.qs,
                uri = this.uri,
                version = this.version,
                framework = this.framework
            };
        }

        static NameValuePair[] _nvpArray = new NameValuePair[0];
        private NameValuePair[] GetDictAsNVArray(Dictionary<string, List<string>> dict)
        {
            if (dict == null || dict.Count == 0)
            {
                return _nvpArray;
            }

            string valueString;
            string nameString;

            NameValuePair[] nVPairs = new NameValuePair[dict.Count];

            int idx = 0;

            foreach (KeyValuePair<string, List<string>> entry in dict)
            {
                nameString = entry.Key;

                if (entry.Value == null || entry.Value.Count == 0)
                {
                    valueString = String.Empty;
                }
                else if (entry.Value.Count == 1)
                {
                    valueString = entry.Value[0];
                }
                else
                {
                    valueString = String.Join(",", entry.Value.ToArray());
                }
                nVPairs[idx] = new NameValuePair(nameString, valueString);

                idx++;
            }

            return nVPairs;
        }

        private List<string> AddDictItem(Dictionary<string, List<string>> dict, string name, string val)
        {
            if (String.IsNullOrEmpty(name))
                return null;

            List<string> newVals = new List<string>();

            if (val.Contains(","))
            {
                string[] split = val.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in split)
                {
                    newVals.Add(s);
                }
            }
            else
            {
                newVals.Add(val);
            }

            List<string> existingVals;
            if (dict.TryGetValue(name, out existingVals))
            {
                existingVals.AddRange(newVals);
            }
            else
            {
                dict.Add(name, newVals);
            }

            return newVals;
        }

        public uint GetCRCHash()
        {
            if (!_hasCrcBeenCalculated)
            {
                _crcHash = ComputeCRCHash();
            }

            return _crcHash;
        }

        uint _crcHash;
        private bool _hasCrcBeenCalculated = false;
        private string _contentType = null;

        private uint ComputeCRCHash()
        {
            //this method uses the method, uri, qs, and content length

            StringBuilder sb = new StringBuilder();

            sb.Append(this.method);
            sb.Append(this.uri);
            if (!String.IsNullOrEmpty(this.qs))
            {
                sb.Append(this.qs);
            }
            if (contentLength == 0)
            {
                sb.Append(0);
            }
            else if (contentLength <= 10)
            {
                sb.Append(10);
            }
            else if (contentLength <= 100)
            {
                sb.Append(20);
            }
            else if (contentLength <= 1000)
            {
                sb.Append(30);
            }
            else if (contentLength <= 10000)
            {
                sb.Append(40);
            }
            else if (contentLength <= 100000)
            {
                sb.Append(50);
            }
            else
            {
                sb.Append(100);
            }

            return DalteNo.Utilities.Crc32.Compute(Encoding.Unicode.GetBytes(sb.ToString()));
        }

        public string GetHeaderValue(string headerName)
        {
            NameValuePair header = this._headers.Find(
                delegate (NameValuePair np)
                {
                    return String.Compare(np.name, headerName, StringComparison.OrdinalIgnoreCase) == 0;
                });

            if (header == null)
            {
                return null;
            }
            else
            {
                return header.value;
            }
        }

        private static readonly char[] COOKIE_SPLIT_CHAR = new char[] { ';' };

        private static readonly List<NameValuePair> NO_COOKIES = new List<NameValuePair>();
        public List<NameValuePair> GetCookies()
        {
            List<NameValuePair> cookies = new List<NameValuePair>();
            string cookieString = this.GetHeaderValue("Cookie");

            if (string.IsNullOrEmpty(cookieString))
            {
                return NO_COOKIES;
            }

            try
            {
                string[] individualCookieStrings = cookieString.Split(COOKIE_SPLIT_CHAR, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in individualCookieStrings)
                {
                    string sTrimmed = s.Trim();
                    if (!string.IsNullOrEmpty(sTrimmed))
                    {
                        int equalsPosition = s.IndexOf("=");

                        if (equalsPosition == -1)
                        {
                            //then there is no value.  Add the name only
                            if (!String.IsNullOrEmpty(sTrimmed))
                            {
                                cookies.Add(new NameValuePair(sTrimmed, string.Empty));
                            }
                        }
                        else if (equalsPosition != 0)
                        {
                            //there is a name and value
                            cookies.Add(new NameValuePair(s.Substring(0, equalsPosition).Trim(), s.Substring(equalsPosition + 1).Trim()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(string.Format("Could not parse cookie header.  Error: {0}", e));
            }

            return cookies;
        }

        internal string GetContentType()
        {
            if (string.IsNullOrEmpty(_contentType))
            {
                for (int i = 0; i < this.headers.Count; i++)
                {
                    if (string.Equals(this.headers[i].name, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        _contentType = this.headers[i].value.ToLower();
                        break;
                    }
                }
            }

            return _contentType;
        }
    }
    #endregion RequestTeamServer

}
